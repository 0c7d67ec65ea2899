#!/usr/bin/env python3
"""Builds captions-0.61.0.zip, the stand-in captions module that the studio stand-in serves, from
module/ and the built runtime stand-in (bin/stubs/PythonRuntime/python.exe). Entries carry a
fixed date, so the zip is the same bytes each time; BridgeRuntime holds its size and SHA-256.
Run it after changing module/ or the runtime stand-in, and update BridgeRuntime."""
import hashlib
import os
import zipfile

here = os.path.dirname(os.path.abspath(__file__))
runtime = os.path.join(here, "..", "..", "bin", "stubs", "PythonRuntime", "python.exe")
target = os.path.join(here, "captions-0.61.0.zip")
files = [(os.path.join(here, "module", name), name) for name in ["module.json", "worker.py", "audio_capture.py", "speech_segments.py", "model/v3_e2e_ctc.int8.onnx"]]
files.append((runtime, "runtime/python.exe"))
with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as archive:
    for path, name in files:
        entry = zipfile.ZipInfo(name, date_time=(2026, 1, 1, 0, 0, 0))
        entry.compress_type = zipfile.ZIP_DEFLATED
        entry.external_attr = 0o644 << 16
        with open(path, "rb") as source:
            archive.writestr(entry, source.read())
data = open(target, "rb").read()
print(len(data), hashlib.sha256(data).hexdigest())
