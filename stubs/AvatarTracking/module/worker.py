"""Stand-in for the motion-capture module's worker (avatar-tracking 0.64.1). No camera is opened
and no tracking model runs. It speaks the JSON-lines protocol ZalteTra's AvatarTracking reads:
  --list-cameras  {"type":"cameras","items":[{"key","label","virtual"}]}
  --self-test     {"type":"self-test","ok":true,"version":"0.64.1"}
  (session)       reads {"cameraKey","hands","body","preview"}, then sends ready, stage
                  ("camera-ready", "tracking"), preview (preview.jpg while the preview is on) and a
                  frame ten times a second; commands: {"command":"stop"|"preview"|"calibrate"}
The frames come from the JSON-lines file named by ZALTETRA_TRACKING_INPUT, one frame a line
({"face":...,"pose":...,"hands":[...]} as the module sends them; {"error":"…"} fails the session;
{"stall":true} stops sending frames), played in a loop; without it, motion computed from the clock.
"""
import base64
import json
import math
import os
import sys
import threading
import time

ROOT = os.path.dirname(os.path.abspath(__file__))
CAMERAS = [
    {"key": "stand-in:camera", "label": "Камера стенда", "virtual": False},
    {"key": "stand-in:obs-virtual", "label": "OBS Virtual Camera", "virtual": True},
]


def emit(**message):
    print(json.dumps(message, ensure_ascii=False), flush=True)


def version():
    with open(os.path.join(ROOT, "module.json"), encoding="utf-8") as manifest:
        return json.load(manifest).get("version")


def points(count, t, spread):
    return [{"x": math.sin(t + i) * spread, "y": i / count - 0.5, "z": 0.1 * math.cos(t + i), "visibility": 0.95} for i in range(count)]


def clock_frame(t):
    return {
        "face": {"head": [0.3 * math.sin(t), 0.2 * math.cos(t), 0.0], "mouth": (math.sin(t * 3) + 1) / 2, "blinkLeft": 0.0, "blinkRight": 0.0, "smile": 0.5},
        "pose": {"world": points(33, t, 0.4), "points": points(33, t, 0.5)},
        "hands": [
            {"side": "Left", "points": points(21, t, 0.1), "world": points(21, t, 0.05), "confidence": 0.92},
            {"side": "Right", "points": points(21, t, 0.1), "world": points(21, t, 0.05), "confidence": 0.4},
        ],
    }


def session(request):
    state = {"preview": bool(request.get("preview")), "stopped": False, "calibrated": False}

    def listen():
        for line in sys.stdin:
            try:
                command = json.loads(line)
            except ValueError:
                continue
            if command.get("command") == "stop":
                break
            if command.get("command") == "preview":
                state["preview"] = bool(command.get("enabled"))
            if command.get("command") == "calibrate":
                state["calibrated"] = True
        state["stopped"] = True

    threading.Thread(target=listen, daemon=True).start()
    if request.get("cameraKey") not in [camera["key"] for camera in CAMERAS]:
        emit(type="error", message="Камера не найдена: " + str(request.get("cameraKey")))
        return
    with open(os.path.join(ROOT, "preview.jpg"), "rb") as picture:
        jpeg = base64.b64encode(picture.read()).decode("ascii")
    source = os.environ.get("ZALTETRA_TRACKING_INPUT", "")
    recorded = []
    if source:
        with open(source, encoding="utf-8") as lines:
            recorded = [json.loads(line) for line in lines if line.strip()]
    emit(type="ready", width=1280, height=720)
    emit(type="stage", value="camera-ready")
    stalled, index, started = False, 0, time.time()
    while not state["stopped"]:
        if state["preview"]:
            emit(type="preview", jpeg=jpeg)
        frame = recorded[index % len(recorded)] if recorded else clock_frame(time.time() - started)
        index += 1
        if "error" in frame:
            emit(type="error", message=frame["error"])
            return
        stalled = stalled or bool(frame.get("stall"))
        if not stalled:
            if index == 1:
                emit(type="stage", value="tracking")
            frame = dict(frame)
            if not request.get("hands"):
                frame["hands"] = []
            if not request.get("body"):
                frame.pop("pose", None)
            frame.update(type="frame", handTracking=bool(request.get("hands")), bodyTracking=bool(request.get("body")), calibrated=state["calibrated"])
            emit(**frame)
        time.sleep(0.1)


def main():
    args = sys.argv[1:]
    if "--list-cameras" in args:
        emit(type="cameras", items=CAMERAS)
    elif "--self-test" in args:
        emit(type="self-test", ok=os.path.exists(os.path.join(ROOT, "preview.jpg")), version=version())
    else:
        session(json.loads(sys.stdin.readline() or "{}"))


if __name__ == "__main__":
    main()
