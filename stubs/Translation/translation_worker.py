"""Stand-in for the translation worker that ZalteTra ships beside ZalteTra.exe. It loads the
module's own worker.py (the "model"), says ready, then translates phrases:
  in:  {"action":"translate","phraseId":...,"text":...}   {"action":"stop"}
  out: {"event":"ready","device":...}
       {"event":"translation","phraseId":...,"text":...,"segments":[{"original":...,"text":...}]}
       {"event":"error","code":"TRANSLATION_FAILED","stage":"translate",...}
It ends on stop or at the end of its input."""
import importlib.util
import json
import os
import sys


def emit(**event):
    print(json.dumps(event, ensure_ascii=False), flush=True)


def serve(module_dir, device):
    spec = importlib.util.spec_from_file_location("translation_module", os.path.join(module_dir, "worker.py"))
    module = importlib.util.module_from_spec(spec)
    spec.loader.exec_module(module)
    model = module.load(os.path.join(module_dir, "model", "model.bin"))
    emit(event="ready", device=device)
    for line in sys.stdin:
        try:
            request = json.loads(line)
        except ValueError:
            continue
        if request.get("action") == "stop":
            return
        if request.get("action") != "translate":
            continue
        try:
            text, segments = model.translate(request.get("text", ""))
            emit(event="translation", phraseId=request.get("phraseId", ""), text=text, segments=segments)
        except Exception as error:  # reported to ZalteTra, the worker goes on
            emit(event="error", code="TRANSLATION_FAILED", stage="translate", exception=type(error).__name__, detail=str(error))
