"""Stand-in for the captions module's worker. It speaks the JSON-lines protocol ZalteTra's
CaptionService reads, over a stand-in microphone (audio_capture.py) and recogniser
(speech_segments.py):
  --list        {"event":"devices","devices":[{"key","name"}]}
  --self-test   reads {"action":"self-test","threads":n}; {"event":"self-test","ok":true}
  --check-mic   reads {"microphone","threshold"}; status, level and diagnostic events for
                ZALTETRA_CAPTIONS_CHECK_SECONDS (8 by default)
  (no flag)     reads {"microphone","threshold",...}; status, level and text events until
                {"action":"shutdown"} or the end of input
A device failure ends either mode with {"event":"error","code":...}."""
import json
import os
import sys
import threading

ROOT = os.path.dirname(os.path.abspath(__file__))
# Python runs isolated (-I), which leaves the script's own folder off the import path.
sys.path.insert(0, ROOT)

import audio_capture  # noqa: E402
import speech_segments  # noqa: E402


def emit(**event):
    print(json.dumps(event, ensure_ascii=False), flush=True)


def self_test(request):
    with open(os.path.join(ROOT, "module.json"), encoding="utf-8") as manifest:
        version = json.load(manifest).get("version")
    model = os.path.join(ROOT, "model", "v3_e2e_ctc.int8.onnx")
    emit(event="self-test", ok=version == "0.61.0" and os.path.exists(model) and int(request.get("threads", 0)) >= 1, version=version)


def check(request):
    threshold = float(request.get("threshold", 0.008))
    seconds = float(os.environ.get("ZALTETRA_CAPTIONS_CHECK_SECONDS", "8"))
    emit(event="status", message="Слушаем микрофон. Скажите пару фраз обычным голосом.")
    peak, heard = 0.0, 0
    for level, _ in audio_capture.blocks(request.get("microphone", ""), lambda: heard * audio_capture.pace() >= seconds):
        heard += 1
        peak = max(peak, level)
        emit(event="level", value=level)
    if peak >= threshold:
        emit(event="diagnostic", ok=True, message="Микрофон работает: голос слышно. Можно нажимать «Начать».")
    else:
        emit(event="diagnostic", ok=False, message="Микрофон не прислал звук громче порога слышимости. Проверьте устройство или выберите «Тихий микрофон».")


def capture(request):
    stopped = threading.Event()

    def listen():
        for line in sys.stdin:
            try:
                if json.loads(line).get("action") == "shutdown":
                    break
            except ValueError:
                pass
        stopped.set()

    threading.Thread(target=listen, daemon=True).start()
    segmenter = speech_segments.Segmenter(float(request.get("threshold", 0.008)))
    emit(event="status", message="Микрофон включён. Говорите — фразы появятся после паузы.")
    for level, text in audio_capture.blocks(request.get("microphone", ""), stopped.is_set):
        emit(event="level", value=level)
        phrase = segmenter.feed(level, text)
        if phrase:
            emit(event="text", text=phrase)


def main():
    args = sys.argv[1:]
    if "--list" in args:
        emit(event="devices", devices=audio_capture.devices())
        return
    request = json.loads(sys.stdin.readline() or "{}")
    try:
        if "--self-test" in args:
            self_test(request)
        elif "--check-mic" in args:
            check(request)
        else:
            capture(request)
    except audio_capture.DeviceError as error:
        emit(event="error", code=error.code)


if __name__ == "__main__":
    main()
