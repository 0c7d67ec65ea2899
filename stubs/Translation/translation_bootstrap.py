"""Stand-in for the translation bootstrap that ZalteTra ships beside ZalteTra.exe. It checks the
module folder and the device, then hands over to translation_worker.py. Events are JSON lines:
  {"event":"error","code":...,"stage":...,"detail":...}  when the module cannot start
Failure injection for runs and tests: ZALTETRA_TRANSLATION_ERROR=<code> makes it fail with that
code (for example VC_RUNTIME_MISSING) at the "load" stage.

  python -I -u translation_bootstrap.py --module-dir DIR --device cpu|auto|cuda --gpu-dir DIR [--self-test]
"""
import argparse
import json
import os
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
# Python runs isolated (-I), which leaves this folder off the import path.
sys.path.insert(0, HERE)


def emit(**event):
    print(json.dumps(event, ensure_ascii=False), flush=True)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--module-dir", required=True)
    parser.add_argument("--device", default="cpu")
    parser.add_argument("--gpu-dir", default="")
    parser.add_argument("--self-test", action="store_true")
    args = parser.parse_args()
    missing = [name for name in ("module.json", "worker.py", os.path.join("model", "model.bin")) if not os.path.exists(os.path.join(args.module_dir, name))]
    if missing:
        emit(event="error", code="MODULE_INCOMPLETE", stage="bootstrap", detail="missing: " + ", ".join(missing))
        return
    injected = os.environ.get("ZALTETRA_TRANSLATION_ERROR", "")
    if injected:
        emit(event="error", code=injected, stage="load", exception="OSError", detail="stand-in failure " + injected)
        return
    gpu = bool(args.gpu_dir) and os.path.exists(os.path.join(args.gpu_dir, "cublas64_12.dll"))
    if args.device == "cuda" and not gpu:
        emit(event="error", code="NATIVE_LIBRARY_FAILED", stage="load", detail="cublas64_12.dll not found in " + args.gpu_dir)
        return
    device = "cuda" if args.device in ("cuda", "auto") and gpu else "cpu"
    import translation_worker
    translation_worker.serve(args.module_dir, device)


if __name__ == "__main__":
    main()
