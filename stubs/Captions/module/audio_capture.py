"""Stand-in for the captions module's audio capture. No sound device is opened: the microphone
"plays" the UTF-8 text file named by ZALTETRA_CAPTIONS_INPUT, one line per block of
ZALTETRA_CAPTIONS_PACE seconds (0.5 by default). A line of text is speech, its level growing with
its length; an empty line is silence; a line "!CODE" makes the device fail with that error code.
After the last line the microphone stays silent."""
import os
import time

DEVICES = [
    {"key": "stand-in:phrases", "name": "Микрофон стенда · фразы из файла"},
    {"key": "stand-in:phrases:compat", "name": "Микрофон стенда · фразы из файла (совместимый режим)"},
]


class DeviceError(Exception):
    def __init__(self, code):
        super().__init__(code)
        self.code = code


def devices():
    return DEVICES


def pace():
    return float(os.environ.get("ZALTETRA_CAPTIONS_PACE", "0.5"))


def level(text):
    return 0.0 if not text else min(1.0, 0.02 + len(text) / 200.0)


def blocks(key, stopped):
    """Yields (level, text) for each block, at the real pace, until stopped() is true."""
    if key not in [device["key"] for device in DEVICES]:
        raise DeviceError("MICROPHONE_MISSING")
    path = os.environ.get("ZALTETRA_CAPTIONS_INPUT", "")
    if not path or not os.path.exists(path):
        raise DeviceError("AUDIO_OPEN_FAILED")
    with open(path, encoding="utf-8") as source:
        lines = [line.rstrip("\n") for line in source]
    index = 0
    while not stopped():
        time.sleep(pace())
        text = lines[index] if index < len(lines) else ""
        index += 1
        if text.startswith("!"):
            raise DeviceError(text[1:].strip())
        yield level(text), text
