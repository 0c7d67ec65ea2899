/*
 * Runs a Python worker process that reads a camera and reports face, pose and hand tracking as
 * JSON lines, and keeps the latest cleaned packet for the rest of the bridge. Probe starts the
 * worker once to list cameras or run a self-test. StartAsync starts a long-running worker and
 * sends it one settings line. A background reader then turns its stdout into shared state, preview
 * images and readiness signals, while a monitor task kills the worker if frames stop. process,
 * state, lastFrame, monitor and usage are shared with the reader, the monitor and callers, and are
 * changed under the gate lock. StopAsync clears process before waiting, so the reader can tell a
 * deliberate stop from a lost worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CalnoTo.Bridge
{
    internal sealed class AvatarTracking : IDisposable
    {
        private readonly AppConfig config;
        /// <summary>
        /// Guards the shared session fields, the installing and listing flags and LastDiagnostic,
        /// because the stdout reader, the stall monitor and the stderr callback run on other
        /// threads than the caller.
        /// </summary>
        private readonly object gate = new object();
        private Process process;
        private Task reader;
        private CancellationTokenSource monitor;
        /// <summary>
        /// The last cleaned frame. It is null before the first frame and after the session ends,
        /// and it is replaced whole rather than edited.
        /// </summary>
        private Dictionary<string, object> state;
        /// <summary>
        /// Set when the worker is spawned and on each frame packet. The stall monitor (9 s) and
        /// Snapshot (1.5 s) both measure against it.
        /// </summary>
        private DateTime lastFrame = DateTime.MinValue;
        private int trackingFrames;
        // Resolves after the worker emitted its first real motion packet. Camera
        // frames alone are not enough: gesture models or post-processing can
        // still fail after preview, so streaming must wait for this signal too.
        private Task motionReady;
        /// <summary>
        /// Holds the last "stage" value from the worker. The start timeout uses it to choose
        /// between its two error texts.
        /// </summary>
        private string phase = "idle";
        private CameraUsage usage;
        /// <summary>
        /// Who holds the camera now: nobody, a frame check, or a live avatar session.
        /// </summary>
        public enum CameraUsage { None, Check, Avatar }
        private bool installing;
        private bool listing;
        public AvatarTracking(AppConfig config) { this.config = config; }
        /// <summary>
        /// Appends a UTC-timestamped line and keeps only the newest 6500 characters. For example, a
        /// 7000-character log loses its first 500, which may cut a line in half.
        /// </summary>
        private void Diagnostic(string value)
        {
            lock (gate)
            {
                LastDiagnostic = (LastDiagnostic ?? "") + DateTime.UtcNow.ToString("HH:mm:ss") + " " + value + Environment.NewLine;
                if (LastDiagnostic.Length > 6500) LastDiagnostic = LastDiagnostic.Substring(LastDiagnostic.Length - 6500);
            }
        }
        public event Action<string, bool> Changed;
        public event Action<byte[]> Preview;
        public event Action Failed;
        public event Action ControlsChanged;
        public string LastDiagnostic { get; private set; }
        /// <summary>
        /// The install folder carries the module version, so a different version lives in its own
        /// folder.
        /// </summary>
        public string DirectoryPath { get { return Path.Combine(ConfigStore.DirectoryPath, "avatar-tracking", "0.64.1"); } }
        /// <summary>
        /// Both the manifest and the bundled interpreter must exist. The same two files are passed
        /// to ModulePackage below when they do not.
        /// </summary>
        public bool Installed { get { return File.Exists(Path.Combine(DirectoryPath, "module.json")) && File.Exists(Path.Combine(DirectoryPath, "runtime", "python.exe")); } }
        public string InstalledVersion { get { return Installed ? "0.64.1" : ModulePackage.InstalledVersion(DirectoryPath, new[] { "module.json", "runtime/python.exe" }); } }
        public bool Installing { get { lock (gate) return installing; } }
        public bool Listing { get { lock (gate) return listing; } }
        public bool Running { get { lock (gate) return process != null; } }
        /// <summary>
        /// Reports None whenever no worker exists, so the usage left over from an ended session is
        /// not reported.
        /// </summary>
        public CameraUsage Usage { get { lock (gate) return process == null ? CameraUsage.None : usage; } }
        /// <summary>
        /// The avatar follows the camera when camera input is chosen and the module is installed.
        /// </summary>
        public bool Enabled { get { return config.AvatarInputMode == "camera" && Installed; } }
        private void Notify(string text, bool error = false) { if (Changed != null) Changed(text, error); }
        private void Refresh() { if (ControlsChanged != null) ControlsChanged(); }
        /// <summary>
        /// A worker script placed next to the application takes precedence over the module's own
        /// worker.py. Python gets -I (isolated mode) and -u (unbuffered output), so each JSON line
        /// arrives as soon as it is printed. stdin is redirected so commands can be sent later.
        /// </summary>
        private Process Spawn(string path, string args)
        {
            var worker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "avatar_tracking_worker.py");
            var script = File.Exists(worker) ? worker : Path.Combine(path, "worker.py");
            var startInfo = new ProcessStartInfo(Path.Combine(path, "runtime", "python.exe"))
            {
                Arguments = "-I -u \"" + script + "\" --module-root \"" + path + "\" " + args, WorkingDirectory = path,
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            var p = Process.Start(startInfo);
            // Lowering the priority is best effort. It can fail, for example if the process has
            // already exited, and the failure is ignored.
            try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            // Each stderr line is cut to 600 characters and the log is kept to its newest 5000, so
            // a long traceback cannot grow it without bound.
            p.ErrorDataReceived += (sender, e) =>
            {
                if (string.IsNullOrEmpty(e.Data)) return;
                lock (gate)
                {
                    LastDiagnostic = (LastDiagnostic ?? "") + (e.Data.Length > 600 ? e.Data.Substring(0, 600) : e.Data) + Environment.NewLine;
                    if (LastDiagnostic.Length > 5000) LastDiagnostic = LastDiagnostic.Substring(LastDiagnostic.Length - 5000);
                }
            };
            // Starts draining stderr asynchronously. Otherwise a full stderr pipe could block the
            // worker.
            p.BeginErrorReadLine();
            return p;
        }
        /// <summary>
        /// Runs the worker once with one argument and reads stdout to its end. It keeps the last
        /// message whose type matches expected and the last error text. A result is returned only
        /// after the process has exited and its output has been read.
        /// </summary>
        private async Task<Dictionary<string, object>> Probe(string path, string argument, string expected, CancellationToken token)
        {
            var p = Spawn(path, argument);
            try
            {
                Dictionary<string, object> result = null;
                string problem = null;
                var output = Task.Run(async delegate
                {
                    var serializer = new JavaScriptSerializer { MaxJsonLength = 262144 };
                    string line;
                    while ((line = await p.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        // Unlike the live reader, a probe treats an oversize line or bad JSON as
                        // failure. The exception faults the output task and is rethrown by the
                        // await on it.
                        if (line.Length > 262144) throw new InvalidOperationException("Неверный ответ модуля камеры.");
                        var message = serializer.Deserialize<Dictionary<string, object>>(line);
                        var type = JsonUtil.String(message, "type", "");
                        if (type == expected) result = message; else if (type == "error") problem = JsonUtil.String(message, "message", "");
                    }
                });
                // WaitForExit blocks, so it runs on a pool thread that WhenAny can race against
                // the timeout.
                var watch = Task.Run(() => p.WaitForExit());
                // Probe gives the worker 60 s to exit. On timeout or cancellation it is killed and
                // its exit awaited before throwing, so the finally block disposes an exited
                // process.
                if (await Task.WhenAny(watch, Task.Delay(60000, token)).ConfigureAwait(false) != watch)
                {
                    try { p.Kill(); } catch { }
                    await watch.ConfigureAwait(false);
                    // Cancellation is reported in preference to the timeout message when the token
                    // caused the wait to end.
                    token.ThrowIfCancellationRequested();
                    throw new InvalidOperationException("Модуль камеры не ответил вовремя.");
                }
                // Once the process has exited its stdout ends, so this await finishes and surfaces
                // any parse error.
                await output.ConfigureAwait(false);
                // A missing expected message falls back to the worker's last error text, and then
                // to a generic text.
                if (result == null) throw new InvalidOperationException(problem ?? "Модуль камеры не запустился.");
                return result;
            }
            finally { Kill(p); p.Dispose(); }
        }
        /// <summary>
        /// Stops any running worker so the folder is not in use, then verifies the module. On any
        /// failure other than cancellation, the folder is renamed to a unique "-old-" name,
        /// deleted, and the error is rethrown. Installing stays true for the whole call.
        /// </summary>
        public async Task InstallAsync(CancellationToken token)
        {
            lock (gate) installing = true;
            try
            {
                await StopAsync().ConfigureAwait(false);
                var path = DirectoryPath;
                try
                {
                    await VerifyAsync(path, token).ConfigureAwait(false);
                }
                // A cancelled check says nothing about the module, so it is kept.
                catch (Exception error) when (!(error is OperationCanceledException)) { if (Directory.Exists(path)) { var old = path + "-old-" + DateTime.UtcNow.Ticks; Directory.Move(path, old); Directory.Delete(old, true); } throw; }
            }
            finally { lock (gate) installing = false; }
        }
        /// <summary>
        /// Lists the cameras the worker reports. Entries that are not objects are skipped, a
        /// missing label becomes "Камера", and Listing is true during the probe.
        /// </summary>
        public async Task<List<AvatarCameraChoice>> DevicesAsync(CancellationToken token)
        {
            lock (gate) listing = true;
            try
            {
                var result = await Probe(DirectoryPath, "--list-cameras", "cameras", token).ConfigureAwait(false);
                var items = new List<AvatarCameraChoice>();
                object[] raw = JsonUtil.Array(result, "items");
                // At most 16 cameras are taken, whatever the worker sends.
                for (int i = 0; i < raw.Length && i < 16; i++)
                {
                    var data = raw[i] as Dictionary<string, object>;
                    if (data != null) items.Add(new AvatarCameraChoice(JsonUtil.String(data, "key", ""), JsonUtil.String(data, "label", "Камера"), JsonUtil.Bool(data, "virtual", false)));
                }
                return items;
            }
            finally { lock (gate) listing = false; }
        }
        /// <summary>
        /// Order matters: check the key, stop the old session, check the install, reset, spawn,
        /// send settings, start the reader, then wait up to 60 s for a preview (check mode) or a
        /// motion frame (live mode). Only after that does the stall monitor start. Failures after
        /// the spawn stop only this worker through StopAsync(current).
        /// </summary>
        public async Task StartAsync(string cameraKey, bool hands, bool showPreview, CancellationToken token, bool body = false)
        {
            // The key is checked before StopAsync, so an empty key leaves a running session
            // untouched.
            if (string.IsNullOrEmpty(cameraKey)) throw new InvalidOperationException("Выберите камеру. Для камеры, занятой OBS, выберите OBS Virtual Camera.");
            await StopAsync().ConfigureAwait(false);
            if (!Installed) throw new InvalidOperationException("Сначала установите захват движений.");
            // Never keep a guessed state between sessions. Fresh models always
            // have to report first, and previous diagnostics must not mask a stall.
            LastDiagnostic = "";
            trackingFrames = 0;
            phase = "starting";
            Diagnostic("Запуск: " + (showPreview ? "проверка кадра" : "эфир") + ", руки=" + hands + ", тело=" + body);
            Notify("Запускаем камеру и ждём данные движений…", false);
            // Asynchronous continuations stop waiters from running inline on the reader thread
            // when TrySetResult is called, which would delay reading.
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Replaced on each start, so WaitForTrackingAsync waits on the current session's first
            // frame.
            motionReady = ready.Task;
            var current = Spawn(DirectoryPath, "");
            // Setting lastFrame to now gives the stall clock a fresh start for this worker.
            lock (gate) { process = current; usage = showPreview ? CameraUsage.Check : CameraUsage.Avatar; state = null; lastFrame = DateTime.UtcNow; monitor = new CancellationTokenSource(); }
            // The settings go as a single JSON line. If writing fails, for instance because the
            // worker died on launch, this worker is stopped and the error rethrown.
            try { ProcessJson.WriteLine(current, new Dictionary<string, object> { { "cameraKey", cameraKey }, { "hands", hands }, { "body", body }, { "preview", showPreview } }); }
            catch (Exception e) { await StopAsync(current).ConfigureAwait(false); throw e; }
            reader = Task.Run(async delegate
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = 262144 };
                string line;
                while ((line = await current.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // Here oversize or malformed lines are skipped instead of ending the session.
                    if (line.Length > 262144) continue;
                    Dictionary<string, object> message;
                    try { message = serializer.Deserialize<Dictionary<string, object>>(line); } catch { continue; }
                    var type = JsonUtil.String(message, "type", "");
                    // The first frame completes ready. Later frames only replace state and refresh
                    // lastFrame.
                    if (type == "frame") { lock (gate) { state = Sanitize(message); lastFrame = DateTime.UtcNow; } ready.TrySetResult(true); }
                    else if (type == "preview")
                    {
                        byte[] image = null; try { image = Convert.FromBase64String(JsonUtil.String(message, "jpeg", "")); } catch { }
                        // The image is used only if it decodes, is larger than 2 and at most
                        // 900000 bytes, and starts with 0xFF 0xD8, the JPEG start-of-image marker.
                        // A preview message completes opened even when its image is rejected.
                        if (image != null && image.Length <= 900000 && image.Length > 2 && image[0] == 255 && image[1] == 216 && Preview != null) Preview(image);
                        opened.TrySetResult(true);
                    }
                    else if (type == "ready") Diagnostic("Камера: готово " + JsonUtil.Int(message, "width", 0) + "×" + JsonUtil.Int(message, "height", 0));
                    else if (type == "stage") { phase = JsonUtil.String(message, "value", ""); Diagnostic(phase); if (phase == "tracking" && trackingFrames <= 0) Refresh(); }
                    else if (type == "error")
                    {
                        var text = JsonUtil.String(message, "message", "");
                        Diagnostic("Ошибка: " + text);
                        // In check mode the error is not announced through Changed. It reaches the
                        // starter as the exception of opened instead.
                        if (!showPreview) Notify("Захват движений остановлен: " + text, true);
                        opened.TrySetException(new InvalidOperationException(text));
                        Refresh();
                        // Killing the worker and leaving the loop leads to the shared cleanup
                        // below.
                        Kill(current);
                        break;
                    }
                }
                // This runs on every exit from the loop: end of stream, error or kill. If the
                // first frame or preview already arrived, TrySetException does nothing. Otherwise
                // waiters fail instead of hanging.
                ready.TrySetException(new InvalidOperationException("Камера закрылась до первого изображения."));
                opened.TrySetException(new InvalidOperationException("Камера закрылась до первого изображения."));
                // A worker that ended by itself (error, stall, crash) rather than through
                // StopAsync ends a live session, and the owner is told.
                bool lost;
                // lost is false after StopAsync, because StopAsync already set process to null or
                // to a newer worker. In that case this reader clears nothing that belongs to
                // another session.
                lock (gate) { lost = process == current; if (lost) { process = null; state = null; if (monitor != null) { monitor.Cancel(); monitor.Dispose(); monitor = null; } } }
                // Failed is raised only for live sessions. A frame check that ends does not count
                // as losing the avatar.
                if (lost && !showPreview && Failed != null) Failed();
                Refresh();
            });
            try
            {
                // A check waits for a preview image, a live session for motion data.
                var watch = showPreview ? opened.Task : ready.Task;
                // Cancelling the token ends the delay, so WhenAny returns it and the next line
                // throws OperationCanceledException.
                var finished = await Task.WhenAny(watch, Task.Delay(60000, token)).ConfigureAwait(false);
                if (finished != watch)
                {
                    token.ThrowIfCancellationRequested();
                    Diagnostic("Тайм-аут: " + phase + ", пакетов движений=" + trackingFrames);
                    throw new InvalidOperationException(phase == "camera-ready" ? "Кадр камеры есть, но распознавание движений не ответило. Попробуйте запуск без рук и скопируйте ошибку камеры." : "Камера не ответила. Проверьте запуск виртуальной камеры OBS.");
                }
                // Rethrows the reader's exception if the worker closed or reported an error before
                // the awaited first message arrived.
                await watch.ConfigureAwait(false);
                Refresh();
                CancellationToken cancel;
                lock (gate)
                {
                    // The session may have been stopped or lost while the caller waited. Then the
                    // start counts as cancelled, and the StopAsync(current) in the catch returns
                    // without touching a newer worker.
                    if (process != current || monitor == null) throw new OperationCanceledException("Захват движений остановлен.");
                    cancel = monitor.Token;
                }
                // Checks once a second. Example: last frame at t = 0; at t ≈ 10 s more than 9 s
                // have passed, so the worker is killed and the reader's cleanup runs. Only frame
                // packets move lastFrame, so a session that sends previews but no motion data is
                // also stopped. The task is not awaited and ends through the monitor token.
                Task.Run(async delegate
                {
                    try
                    {
                        while (!cancel.IsCancellationRequested)
                        {
                            // A cancelled delay throws OperationCanceledException, which the catch
                            // below absorbs.
                            await Task.Delay(1000, cancel).ConfigureAwait(false);
                            bool stalled;
                            lock (gate) stalled = process == current && (DateTime.UtcNow - lastFrame).TotalSeconds > 9.0;
                            if (stalled)
                            {
                                Notify("Камера зависла. Захват остановлен; нажмите «Начать», чтобы подключить её снова.", true);
                                Kill(current);
                                break;
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                });
            }
            catch (Exception e) { await StopAsync(current).ConfigureAwait(false); throw e; }
        }
        /// <summary>
        /// A live session with the saved camera, hands and body.
        /// </summary>
        public Task StartAsync(CancellationToken token) { return StartAsync(config.AvatarCameraKey, config.AvatarTrackHands, false, token, config.AvatarTrackBody); }
        /// <summary>
        /// Combo input: the hands come from their own camera when one is chosen, while the
        /// microphone, started by the caller, drives the mouth.
        /// </summary>
        public Task StartComboAsync(string microphoneKey, string handCamera, CancellationToken token) { return StartAsync(string.IsNullOrEmpty(handCamera) ? config.AvatarCameraKey : handCamera, true, false, token, config.AvatarTrackBody); }
        /// <summary>
        /// Starts the frame check for a mode («Лицо», «Рука», «Тело», «Рука + тело», «Комбо»).
        /// Returns false when a live session holds the camera.
        /// </summary>
        public async Task<bool> TryStartPreviewAsync(string mode, CancellationToken token)
        {
            // StartAsync stops whatever is running, so an earlier frame check is replaced. Only a
            // live session is refused.
            if (Usage == CameraUsage.Avatar) return false;
            // Mode mapping: "Лицо" enables neither hands nor body, "Рука" and "Комбо" enable
            // hands, "Тело" enables body, and "Рука + тело" enables both.
            bool hands = mode == "Рука" || mode == "Рука + тело" || mode == "Комбо", body = mode == "Тело" || mode == "Рука + тело";
            // Combo checks the separate hand camera when one is configured, otherwise the main
            // camera.
            await StartAsync(mode == "Комбо" && config.AvatarHandCamera.Length > 0 ? config.AvatarHandCamera : config.AvatarCameraKey, hands, true, token, body).ConfigureAwait(false);
            return true;
        }
        public async Task WaitForTrackingAsync(CancellationToken token)
        {
            // Copied to a local so a start running at the same moment cannot swap the task being
            // awaited.
            var ready = motionReady;
            if (ready == null) throw new InvalidOperationException("Захват ещё не запущен.");
            // Waits up to 20 s for the first motion frame. The result is then awaited so a camera
            // that closed early surfaces its error.
            if (await Task.WhenAny(ready, Task.Delay(20000, token)).ConfigureAwait(false) != ready)
            {
                token.ThrowIfCancellationRequested();
                throw new InvalidOperationException("Изображение есть, но данные движений не поступают. Остановите захват, попробуйте без рук и скопируйте ошибку камеры.");
            }
            await ready.ConfigureAwait(false);
            // The worker may have ended right after its first frame, so Running is checked once
            // more.
            if (!Running) throw new InvalidOperationException("Захват остановился. Нажмите «Начать» снова.");
        }
        /// <summary>
        /// Rebuilds a packet from known keys only, clamping each number. Face needs exactly three
        /// head values. Pose needs exactly 33 world and 33 image points, or it is null. A hand
        /// needs side Left or Right, 21 points of each kind and confidence of at least 0.70.
        /// Example: a hand at 0.65 is dropped.
        /// </summary>
        internal static Dictionary<string, object> Sanitize(Dictionary<string, object> raw)
        {
            Dictionary<string, object> face = null, pose = null;
            var faceData = JsonUtil.Dictionary(raw, "face");
            var head = JsonUtil.Array(faceData, "head");
            if (head.Length == 3)
            {
                var headValues = new double[3];
                // Each head value goes through an invariant-culture string and back. A value of
                // 1.5 becomes 1.2, and text that does not parse, NaN or infinity becomes 0.
                for (int i = 0; i < 3; i++) { double v; headValues[i] = double.TryParse(Convert.ToString(head[i], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v) ? Math.Max(-1.2, Math.Min(1.2, v)) : 0; }
                face = new Dictionary<string, object> { { "head", headValues }, { "mouth", Number(faceData, "mouth", 0, 1) }, { "blinkLeft", Number(faceData, "blinkLeft", 0, 1) }, { "blinkRight", Number(faceData, "blinkRight", 0, 1) }, { "smile", Number(faceData, "smile", 0, 1) } };
            }
            var poseData = JsonUtil.Dictionary(raw, "pose");
            var world = Points(poseData, "world", 33); var points = Points(poseData, "points", 33);
            if (world != null && points != null) pose = new Dictionary<string, object> { { "world", world }, { "points", points } };
            var hands = new List<object>();
            foreach (var item in JsonUtil.Array(raw, "hands"))
            {
                // Counts accepted hands only, so rejected entries do not use up the limit of two.
                if (hands.Count == 2) break;
                var data = item as Dictionary<string, object>;
                var side = JsonUtil.String(data, "side", ""); var handPoints = Points(data, "points", 21); var handWorld = Points(data, "world", 21);
                var confidence = Number(data, "confidence", 0, 1);
                if ((side == "Left" || side == "Right") && handPoints != null && handWorld != null && confidence >= 0.70) hands.Add(new Dictionary<string, object> { { "side", side }, { "points", handPoints }, { "world", handWorld }, { "confidence", confidence } });
            }
            return new Dictionary<string, object> { { "face", face }, { "pose", pose }, { "hands", hands.ToArray() }, { "bodyTracking", JsonUtil.Bool(raw, "bodyTracking", false) }, { "handTracking", JsonUtil.Bool(raw, "handTracking", false) }, { "calibrated", JsonUtil.Bool(raw, "calibrated", false) } };
        }
        /// <summary>
        /// NaN and infinity become 0 before clamping. A missing key reads as 0 through the default
        /// passed to JsonUtil.Double.
        /// </summary>
        private static double Number(Dictionary<string, object> data, string key, double low, double high) { var v = JsonUtil.Double(data, key, 0); return double.IsNaN(v) || double.IsInfinity(v) ? 0 : Math.Max(low, Math.Min(high, v)); }
        /// <summary>
        /// Returns null for a wrong point count or any entry that is not an object, so a partial
        /// skeleton never passes. Coordinates are clamped to [-4, 4] and visibility to [0, 1].
        /// </summary>
        private static object[] Points(Dictionary<string, object> data, string key, int count)
        {
            var raw = JsonUtil.Array(data, key);
            if (raw.Length != count) return null;
            var result = new object[count];
            for (int i = 0; i < count; i++)
            {
                var point = raw[i] as Dictionary<string, object>; if (point == null) return null;
                result[i] = new Dictionary<string, object> { { "x", Number(point, "x", -4, 4) }, { "y", Number(point, "y", -4, 4) }, { "z", Number(point, "z", -4, 4) }, { "visibility", Number(point, "visibility", 0, 1) } };
            }
            return result;
        }
        public Dictionary<string, object> Snapshot()
        {
            // Null when no worker exists or the newest frame is 1.5 s old or more. The returned
            // dictionary is shared, but the reader replaces it rather than changing it.
            lock (gate) return process != null && (DateTime.UtcNow - lastFrame).TotalSeconds < 1.5 ? state : null;
        }
        public void Calibrate() { Command(new Dictionary<string, object> { { "command", "calibrate" } }); }
        public void SetPreview(bool enabled) { Command(new Dictionary<string, object> { { "command", "preview" }, { "enabled", enabled } }); }
        private void Command(Dictionary<string, object> data)
        {
            // Commands are dropped when no worker exists, and write errors are ignored.
            lock (gate) if (process != null) { try { ProcessJson.WriteLine(process, data); } catch { } }
        }
        /// <summary>
        /// Ignores errors from a process that is already gone or disposed.
        /// </summary>
        private static void Kill(Process p) { try { if (!p.HasExited) p.Kill(); } catch { } }
        /// <summary>
        /// With an owner, only that worker is stopped: a failed start must not stop the worker of
        /// a newer start that has replaced it.
        /// </summary>
        public async Task StopAsync(Process owner = null)
        {
            Process stopped; Task stoppedReader;
            // Process is cleared under the lock before any waiting, which is how the reader knows
            // this exit was deliberate and skips Failed. An owner that is no longer current leaves
            // everything as it is.
            lock (gate) { if (owner != null && process != owner) return; stopped = process; process = null; state = null; stoppedReader = reader; if (monitor != null) { monitor.Cancel(); monitor.Dispose(); monitor = null; } }
            if (stopped != null)
            {
                // The worker is first asked to stop by a stdin command.
                try { ProcessJson.WriteLine(stopped, new Dictionary<string, object> { { "command", "stop" } }); } catch { }
                var waitTask = Task.Run(() => { try { stopped.WaitForExit(); } catch { } });
                // Grace periods: 3.5 s for a clean exit, then a kill, up to 1 s more for the exit
                // and up to 1 s for the reader. The worst case is about 5.5 s before disposal.
                if (await Task.WhenAny(waitTask, Task.Delay(3500)).ConfigureAwait(false) != waitTask) Kill(stopped);
                await Task.WhenAny(waitTask, Task.Delay(1000)).ConfigureAwait(false);
                if (stoppedReader != null) await Task.WhenAny(stoppedReader, Task.Delay(1000)).ConfigureAwait(false);
                stopped.Dispose();
            }
            // Controls are refreshed even when nothing was running.
            Refresh();
        }
        /// <summary>
        /// Blocks the calling thread until StopAsync finishes.
        /// </summary>
        public void Dispose() { StopAsync().GetAwaiter().GetResult(); }
        private void Progress(string message) { Notify(message, false); }
        /// <summary>
        /// The manifest version and the self-test's ok flag and version must all match. A missing
        /// module.json throws from ReadAllText, which InstallAsync treats as a failed module and
        /// deletes the folder.
        /// </summary>
        private async Task VerifyAsync(string path, CancellationToken token)
        {
            var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(path, "module.json")));
            if (JsonUtil.String(manifest, "version", "") != "0.64.1") throw new InvalidOperationException("Неверная версия захвата движений.");
            var result = await Probe(path, "--self-test", "self-test", token).ConfigureAwait(false);
            if (!JsonUtil.Bool(result, "ok", false) || JsonUtil.String(result, "version", "") != "0.64.1") throw new InvalidOperationException("Захват движений не прошёл проверку.");
        }
    }
}
