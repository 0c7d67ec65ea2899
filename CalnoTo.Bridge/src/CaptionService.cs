/*
 * Runs the captioning module: installs a speech-recognition package from a zip, starts a Python
 * worker process that reads a microphone, and forwards its recognised text, heartbeats and
 * translations to the server. Installation reuses or downloads the archive into a partial file,
 * checks its size and SHA-256, unpacks it into a unique temporary folder, runs the worker's
 * self-test, and only then moves the folder into place. A session starts with a new session id and
 * a sequence reset to zero. Background tasks then pump worker output and send heartbeats, each
 * keeping the worker, session and token captured at start. StopAsync clears the shared fields, so
 * late callbacks see a different session and drop their results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CalnoTo.Bridge {
    internal sealed class CaptionService : IDisposable {
        private readonly AppConfig config;
        public readonly TranslationService Translation;
        private readonly ApiClient api;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private CancellationTokenSource capture;
        private Process worker;
        private string sessionId = "";
        private long sequence;
        private volatile bool stopping, starting, disposed;
        public event Action<string, bool> Changed;
        public event Action<int> Level;
        public event Action RunningChanged;
        /// <summary>
        /// Any worker counts, including the short-lived one used by CheckMicrophoneAsync, because
        /// both start paths store their process in the same field.
        /// </summary>
        public bool Running { get { return worker != null; } }
        public bool Installing { get; private set; }
        /// <summary>
        /// StartAsync and CheckMicrophoneAsync return at once while this is true, so at most one
        /// worker is started through them at a time.
        /// </summary>
        public bool Busy { get { return Running || Installing || starting || stopping; } }
        /// <summary>
        /// The folder is versioned by BridgeRuntime.Version, so a new runtime version looks in a
        /// fresh folder and reports not installed until InstallAsync fills it.
        /// </summary>
        public string DirectoryPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoTo", "Captions", "v" + BridgeRuntime.Version); } }
        /// <summary>
        /// True only when the current folder is incomplete and at least one of the three listed
        /// sibling folders still holds a module.json.
        /// </summary>
        public bool UpdateAvailable { get { string root = Path.GetDirectoryName(DirectoryPath); return !Installed && (File.Exists(Path.Combine(root, "v0.60.4", "module.json")) || File.Exists(Path.Combine(root, "v0.60.3", "module.json")) || File.Exists(Path.Combine(root, "v0.60.0", "module.json"))); } }
        /// <summary>
        /// All five files must be present; missing any one of them, such as the model, makes the
        /// module count as not installed.
        /// </summary>
        public bool Installed { get { return File.Exists(Path.Combine(DirectoryPath, "runtime", "python.exe")) && File.Exists(Path.Combine(DirectoryPath, "model", "v3_e2e_ctc.int8.onnx")) && File.Exists(Path.Combine(DirectoryPath, "module.json")) && File.Exists(Path.Combine(DirectoryPath, "audio_capture.py")) && File.Exists(Path.Combine(DirectoryPath, "speech_segments.py")); } }
        public CaptionService(AppConfig config) {
            this.config = config;
            api = new ApiClient(config);
            Translation = new TranslationService(config, () => Path.Combine(DirectoryPath, "runtime", "python.exe"));
            // Each translation is posted under the session it was produced for. Its outcome is
            // passed back only if no stop is running, that session is still current and
            // translation is still enabled, so results from a stopped session are dropped.
            Translation.Translated += (boundSession, phraseId, text, segments) => Task.Run(async delegate() {
                try {
                    Dictionary<string, object> delivery = await SendAsync("translation", text, phraseId, boundSession, segments).ConfigureAwait(false);
                    if (!stopping && sessionId == boundSession && config.TranslationEnabled) Translation.DeliveryCompleted(JsonUtil.Bool(delivery, "accepted", false));
                } catch (Exception error) { if (!stopping && sessionId == boundSession && config.TranslationEnabled) Translation.DeliveryFailed(error); }
            });
        }
        /// <summary>
        /// Translation follows the capture state: it runs only while a session id is set, a worker
        /// exists and no stop is in progress; otherwise it is stopped.
        /// </summary>
        public void RefreshTranslation() { if (!string.IsNullOrEmpty(sessionId) && Running && !stopping) Translation.Start(sessionId); else Translation.Stop(); }
        private void Notify(string message, bool error = false) { if (Changed != null) Changed(message, error); }
        private void NotifyRunning() { if (RunningChanged != null) RunningChanged(); }
        /// <summary>
        /// When the module is already installed, the whole download and unpack block is skipped and
        /// only the three listed sibling folders are removed.
        /// </summary>
        public async Task InstallAsync(CancellationToken token) {
            string target = DirectoryPath;
            string parent = Path.GetDirectoryName(target);
            Directory.CreateDirectory(parent);
            string legacy = Path.Combine(parent, "v0.60.4");
            string previous = Path.Combine(parent, "v0.60.3");
            string original = Path.Combine(parent, "v0.60.0");
            if (!Installed) {
                Notify("Скачиваем модуль субтитров 26.81 МБ...");
                string finalZip = Path.Combine(parent, "captions.zip"), partialZip = finalZip + ".part", legacyZip = ExistingLegacyZip(target);
                Directory.CreateDirectory(Path.GetDirectoryName(partialZip));
                // A partial file larger than the expected size cannot be the start of the right
                // archive, so it is deleted; a smaller one is kept so the copy below can append to
                // it.
                if (File.Exists(partialZip) && new FileInfo(partialZip).Length > BridgeRuntime.CaptionsSizeBytes) File.Delete(partialZip);
                // A final zip of the wrong size, or with the wrong hash, is renamed with a
                // tick-count suffix, for example captions.zip.<ticks>.invalid, so it is neither
                // reused nor overwritten.
                if (File.Exists(finalZip)) {
                    if (new FileInfo(finalZip).Length != BridgeRuntime.CaptionsSizeBytes) File.Move(finalZip, finalZip + "." + DateTime.Now.Ticks + ".invalid");
                    else if (!string.Equals(FileSha256(finalZip), BridgeRuntime.CaptionsSha256, StringComparison.Ordinal)) File.Move(finalZip, finalZip + "." + DateTime.Now.Ticks + ".corrupt");
                }
                // The copy only fills the partial file. The download call below still runs
                // afterwards because the final zip does not exist yet, so the size and hash checks
                // there also apply to the copied bytes.
                if (!File.Exists(finalZip) && !string.IsNullOrEmpty(legacyZip)) {
                    Notify("Копируем уже загруженный модуль субтитров...");
                    using (FileStream input = new FileStream(legacyZip, FileMode.Open, FileAccess.Read, FileShare.Read), output = new FileStream(partialZip, FileMode.Append, FileAccess.Write, FileShare.None, 1024 * 1024)) {
                        long have = output.Length; byte[] copyBuffer = new byte[1024 * 1024]; int read;
                        // Seeking the source to the partial file's current length resumes an
                        // interrupted copy: with 10 MB already written, reading starts at byte 10
                        // MB and only the rest is appended.
                        input.Seek(have, SeekOrigin.Begin);
                        while ((read = await input.ReadAsync(copyBuffer, 0, copyBuffer.Length, token).ConfigureAwait(false)) > 0) { await output.WriteAsync(copyBuffer, 0, read, token).ConfigureAwait(false); have += read; Notify("Копируем модуль субтитров: " + AppInfo.Megabytes(have) + " / " + AppInfo.Megabytes(BridgeRuntime.CaptionsSizeBytes)); }
                    }
                }
                if (!File.Exists(finalZip)) {
                    await api.DownloadFileAsync(BridgeRuntime.CaptionsUrl, partialZip, BridgeRuntime.CaptionsSizeBytes, BridgeRuntime.Version, config.DeviceId, (have, total) => Notify("Скачиваем компоненты субтитров: " + AppInfo.Megabytes(have) + " / " + AppInfo.Megabytes(total)), token).ConfigureAwait(false);
                    // A short file is kept for a later attempt, while a hash mismatch deletes the
                    // partial file so the next run starts from zero.
                    if (new FileInfo(partialZip).Length != BridgeRuntime.CaptionsSizeBytes) throw new InvalidOperationException("Загрузка модуля субтитров не завершилась.");
                    if (!string.Equals(FileSha256(partialZip), BridgeRuntime.CaptionsSha256, StringComparison.Ordinal)) { File.Delete(partialZip); throw new InvalidOperationException("Модуль субтитров повреждён. Скачайте установщик заново."); }
                    // Only a partial file that passes both checks becomes the final zip, so a
                    // final zip that exists here was verified in this run or passed the checks
                    // above.
                    File.Move(partialZip, finalZip);
                }
                Notify("Проверяем модуль субтитров 26.81 МБ...");
                // A GUID in the folder name keeps each attempt apart, so leftovers from a failed
                // run do not mix with this extraction.
                string temp = Path.Combine(parent, BridgeRuntime.Version + ".partial-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                using (FileStream input = new FileStream(finalZip, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024)) {
                    using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(input, System.IO.Compression.ZipArchiveMode.Read, false)) {
                        long extractedBytes = 0;
                        foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries) {
                            // Entries with an empty Name are directory entries; their folders are
                            // created as files inside them are written.
                            if (string.IsNullOrEmpty(entry.Name)) continue;
                            string full = Path.GetFullPath(Path.Combine(temp, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                            // Each resolved path must start with the temporary folder plus a
                            // separator, so an entry such as ../x that resolves outside it stops
                            // the install before anything is written there.
                            if (!full.StartsWith(Path.GetFullPath(temp) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("В модуле субтитров обнаружен запрещённый путь.");
                            Directory.CreateDirectory(Path.GetDirectoryName(full));
                            // The progress count uses the uncompressed entry length, matching the
                            // unpacked total shown in the message rather than the zip size.
                            using (Stream source = entry.Open(), output = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024)) source.CopyTo(output); extractedBytes += entry.Length; Notify("Проверяем модуль субтитров: " + AppInfo.Megabytes(extractedBytes) + " / 83.50 МБ");
                        }
                        // The old target is removed before the self-test, because Directory.Move
                        // below fails if the destination already exists.
                        if (Directory.Exists(target)) Directory.Delete(target, true);
                        Notify("Завершаем проверку файлов...");
                        await CheckModuleAsync(temp, token).ConfigureAwait(false);
                    }
                }
                // The temporary folder becomes the module only after extraction and the self-test
                // succeed, so Installed never sees a half-unpacked folder at the target path.
                Directory.Move(temp, target);
                if (File.Exists(finalZip)) File.Delete(finalZip);
            }
            // Removal errors are ignored; a locked old folder stays and is tried again on the next
            // install.
            foreach (string obsolete in new [] { legacy, previous, original }) if (Directory.Exists(obsolete)) { try { Directory.Delete(obsolete, true); } catch (Exception) { } }
        }

        /// <summary>
        /// Returns the first captions.zip found in the four listed sibling folders, in the order
        /// given, whose size exactly matches the expected size, or null; its hash is only checked
        /// later, after it is copied into the partial file.
        /// </summary>
        private static string ExistingLegacyZip(string current) {
            string releases = Path.GetDirectoryName(current);
            foreach (string version in new [] { "v0.60.4", "v0.60.3", "v0.60.0", "v0.59.3" }) {
                string path = Path.Combine(releases, version, "captions.zip");
                try { if (File.Exists(path) && new FileInfo(path).Length == BridgeRuntime.CaptionsSizeBytes) return path; } catch (IOException) { }
            }
            return null;
        }
        /// <summary>
        /// Produces lowercase hex without separators, so it can be compared ordinally with
        /// BridgeRuntime.CaptionsSha256.
        /// </summary>
        private static string FileSha256(string path) {
            using (HashAlgorithm h = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024)) return BitConverter.ToString(h.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        private Process StartWorker(string root, string arguments) {
            // Python's -I flag isolates the interpreter from user environment and site settings,
            // and -u disables output buffering so each JSON line reaches the reader as soon as the
            // worker writes it.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "runtime", "python.exe")) { Arguments = "-I -u \"" + Path.Combine(root, "worker.py") + "\" " + arguments, WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            Process process = Process.Start(info);
            // Lower priority keeps recognition from competing with foreground work; if the
            // priority cannot be set, the worker still runs.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            // Standard error is read and discarded so its pipe buffer cannot fill up and block the
            // worker.
            process.ErrorDataReceived += delegate(object source, DataReceivedEventArgs data) {};
            process.BeginErrorReadLine();
            return process;
        }
        /// <summary>
        /// The module passes only if a self-test event with ok set to true arrives before standard
        /// output closes. The thread count sent is at least 1, so a config value of 0 or below is
        /// sent as 1.
        /// </summary>
        private async Task CheckModuleAsync(string root, CancellationToken token) {
            Process process = StartWorker(root, "--self-test");
            bool ok = false;
            try {
                await process.StandardInput.WriteLineAsync("{\"action\":\"self-test\",\"threads\":" + Math.Max(1, config.CaptionThreads) + "}").ConfigureAwait(false);
                await process.StandardInput.FlushAsync().ConfigureAwait(false);
                Task reader = Task.Run(async delegate() {
                    string line; while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null) { Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(line); if (JsonUtil.String(data, "event", "") == "self-test" && JsonUtil.Bool(data, "ok", false)) ok = true; }
                });
                // If the token is cancelled, the delay task finishes first and the same
                // TimeoutException is thrown. After the 60 seconds run out, the worker is killed
                // in the finally block.
                if (await Task.WhenAny(reader, Task.Delay(60000, token)).ConfigureAwait(false) != reader) throw new TimeoutException("Проверка компонентов субтитров заняла слишком много времени.");
                await reader.ConfigureAwait(false);
            } finally { if (process.HasExited) process.Close(); else try { process.Kill(); process.WaitForExit(1000); process.Close(); } catch { } }
            if (!ok) throw new InvalidOperationException("Модуль субтитров не прошёл проверку.");
        }
        /// <summary>
        /// Each devices event adds its entries to the list. The list is returned once the worker
        /// closes its output, or a timeout is thrown after 30 seconds, which no token can shorten.
        /// </summary>
        public async Task<List<CaptionMicrophone>> GetMicrophonesAsync() {
            Process process = StartWorker(DirectoryPath, "--list");
            List<CaptionMicrophone> result = new List<CaptionMicrophone>();
            try {
                Task reader = Task.Run(async delegate() {
                    string line; while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null) { Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(line); if (JsonUtil.String(data, "event", "") == "devices") foreach (object item in JsonUtil.Array(data, "devices")) { Dictionary<string, object> device = item as Dictionary<string, object>; result.Add(new CaptionMicrophone { Key = JsonUtil.String(device, "key", ""), Name = JsonUtil.String(device, "name", "") }); } }
                });
                if (await Task.WhenAny(reader, Task.Delay(30000)).ConfigureAwait(false) != reader) throw new TimeoutException("Список микрофонов не получен.");
                await reader.ConfigureAwait(false);
            } finally { if (process.HasExited) process.Close(); else try { process.Kill(); process.WaitForExit(1000); process.Close(); } catch { } }
            return result;
        }

        private async Task<Dictionary<string, object>> SendAsync(string action, string text = "", string phraseId = "", string boundSession = null, object[] segments = null) {
            // When no session is bound, the current session id is used; translation settings are
            // read from config at send time, so a change applies to the next post.
            Dictionary<string, object> body = new Dictionary<string, object> { { "action", action }, { "text", text }, { "phrase_id", phraseId }, { "session_id", boundSession ?? sessionId }, { "sequence", sequence }, { "segments", segments ?? new object[0] }, { "translation_enabled", config.TranslationEnabled }, { "target_language", config.TranslationLanguage } };
            // The sequence is increased only after a successful post, so a failed request resends
            // the same number. Heartbeat, text and translation posts run at once, so the increase
            // is atomic.
            using (CancellationTokenSource request = new CancellationTokenSource(TimeSpan.FromMinutes(2))) { Dictionary<string, object> result = await api.SendCaptionsAsync(body, request.Token).ConfigureAwait(false); Interlocked.Increment(ref sequence); return result; }
        }
        /// <summary>
        /// The check runs a worker in --check-mic mode and fills result and ok from its diagnostic
        /// event. Level and status events are forwarded to listeners while it runs.
        /// </summary>
        public async Task CheckMicrophoneAsync(string microphone) {
            if (Busy || disposed) return;
            if (!Installed) throw new InvalidOperationException("Сначала установите или обновите модуль субтитров.");
            if (string.IsNullOrEmpty(microphone)) throw new InvalidOperationException("Выберите микрофон.");
            starting = true; NotifyRunning(); string result = null; bool ok = false; Exception failure = null;
            try {
                capture = new CancellationTokenSource(); worker = StartWorker(DirectoryPath, "--check-mic");
                // The worker is stored in the shared field before the second NotifyRunning, so
                // listeners then see Running as true.
                await worker.StandardInput.WriteLineAsync(json.Serialize(new Dictionary<string, object> { { "microphone", microphone }, { "threshold", config.CaptionThreshold } })).ConfigureAwait(false); await worker.StandardInput.FlushAsync().ConfigureAwait(false); NotifyRunning();
                Process current = worker; CancellationToken token = capture.Token; Task reader = Task.Run(async delegate() {
                    string line;
                    while (!token.IsCancellationRequested && (line = await current.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null) {
                        Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(line); string eventName = JsonUtil.String(data, "event", "");
                        // The level is scaled to a percentage and rounded without clamping here,
                        // so 0.423 becomes 42.
                        if (eventName == "level") { if (Level != null) Level((int)Math.Round(JsonUtil.Double(data, "value", 0) * 100)); }
                        else if (eventName == "status") Notify(JsonUtil.String(data, "message", ""));
                        else if (eventName == "diagnostic") { result = JsonUtil.String(data, "message", ""); ok = JsonUtil.Bool(data, "ok", false); }
                        else if (eventName == "error") throw new InvalidOperationException(FriendlyError(JsonUtil.String(data, "code", "")));
                    }
                });
                // The message depends on whether the capture token was cancelled, which separates
                // a stop from a silent microphone.
                if (await Task.WhenAny(reader, Task.Delay(15000)).ConfigureAwait(false) != reader) throw new InvalidOperationException(token.IsCancellationRequested ? "Проверка остановлена. Микрофон выключен." : "Микрофон не ответил за 15 секунд. Выберите этот же вход с пометкой «совместимый режим» и повторите проверку.");
                await reader.ConfigureAwait(false);
                if (result == null) throw new InvalidOperationException("Проверка завершилась без результата. Повторите её или выберите совместимый режим микрофона.");
            } catch (Exception problem) { failure = problem; }
            // StopAsync runs on success and failure alike, so the microphone worker is always shut
            // down before the error is thrown or the diagnostic message is shown, flagged as an
            // error when ok is false.
            await StopAsync().ConfigureAwait(false); starting = false; NotifyRunning(); if (failure != null) throw failure; Notify(result, !ok);
        }

        public async Task StartAsync(string microphone) {
            if (Busy || disposed) return;
            if (!Installed) throw new InvalidOperationException("Сначала установите или обновите модуль субтитров.");
            if (string.IsNullOrEmpty(microphone)) throw new InvalidOperationException("Выберите микрофон.");
            // A new session id and a sequence reset to zero are set before translation or the
            // worker start, so every post from this session is numbered from 0.
            stopping = false; starting = true; NotifyRunning(); sessionId = Guid.NewGuid().ToString("N"); sequence = 0;
            try {
                Translation.Start(sessionId);
                capture = new CancellationTokenSource(); worker = StartWorker(DirectoryPath, ""); await worker.StandardInput.WriteLineAsync(json.Serialize(new Dictionary<string, object> { { "microphone", microphone }, { "threshold", config.CaptionThreshold }, { "cpu", config.CaptionCpuMode }, { "threads", config.CaptionThreads }, { "language", config.CaptionLanguage } })).ConfigureAwait(false); await worker.StandardInput.FlushAsync().ConfigureAwait(false);
                starting = false; NotifyRunning(); Notify("Субтитры запущены. Для полной скорости закройте тяжёлые игры.");
                // These locals keep the loops tied to this worker and session even after StopAsync
                // clears the fields or a later start replaces them.
                Process current = worker; string boundSession = sessionId; CancellationToken token = capture.Token;
                Task monitor = Task.Run(async delegate() {
                    try {
                        while (!token.IsCancellationRequested) {
                            // A heartbeat is posted every 2.5 seconds; a failed post that is not
                            // caused by cancellation stops the whole session and reports the
                            // error.
                            await Task.Delay(2500, token).ConfigureAwait(false); await SendAsync("heartbeat", boundSession: boundSession).ConfigureAwait(false);
                        }
                    } catch (Exception error) { if (!token.IsCancellationRequested) { await StopAsync().ConfigureAwait(false); Notify("Субтитры остановлены: " + error.Message, true); } }
                });
                Task pump = Task.Run(async delegate() {
                    try {
                        string line;
                        while (!token.IsCancellationRequested && (line = await current.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null) {
                            Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(line); string eventName = JsonUtil.String(data, "event", "");
                            if (eventName == "text") {
                                string text = JsonUtil.String(data, "text", ""); string phraseId = Guid.NewGuid().ToString("N");
                                await SendAsync("text", text, phraseId, boundSession).ConfigureAwait(false);
                                // A phrase is queued for translation only after its text post
                                // succeeded and while this session is still current, so
                                // translations never refer to unsent or stale phrases.
                                if (!token.IsCancellationRequested && sessionId == boundSession && config.TranslationEnabled) Translation.Enqueue(phraseId, text);
                            }
                            else if (eventName == "status") Notify(JsonUtil.String(data, "message", ""));
                            else if (eventName == "level") { if (Level != null) Level((int)Math.Max(0, Math.Min(100, JsonUtil.Double(data, "value", 0) * 100))); }
                            else if (eventName == "error") throw new InvalidOperationException(FriendlyError(JsonUtil.String(data, "code", "")));
                        }
                        // Output ending without cancellation means the worker exited on its own,
                        // so the session is stopped and the user is told to start again.
                        if (!token.IsCancellationRequested) { await StopAsync().ConfigureAwait(false); Notify("Модуль остановился. Микрофон выключен. Нажмите «Начать», чтобы повторить.", true); }
                    } catch (Exception error) { if (!token.IsCancellationRequested) { await StopAsync().ConfigureAwait(false); Notify(error.Message, true); } }
                });
            } catch (Exception) { if (capture != null) capture.Cancel(); Translation.Stop(); Process process = worker; worker = null; sessionId = "";
                if (process != null) { if (process.HasExited) process.Close(); else try { process.Kill(); process.WaitForExit(1000); process.Close(); } catch { } }
                starting = false; NotifyRunning(); throw;
            }
        }
        /// <summary>
        /// Maps the worker's error codes to user messages. An unknown or empty code falls through
        /// to a generic message that still includes the code.
        /// </summary>
        private string FriendlyError(string code) {
            if (code == "AUDIO_NO_BUFFERS" || code == "AUDIO_STREAM_STOPPED" || code == "AUDIO_CALLBACK_FAILED") return "Захват звука остановился: " + code + ". Выберите этот же микрофон с пометкой «совместимый режим» и нажмите «Проверить микрофон».";
            if (code == "AUDIO_OPEN_FAILED") return "Windows не открыла микрофон. Проверьте доступ для классических приложений и монопольный режим устройства. Затем повторите проверку микрофона.";
            if (code == "AUDIO_FORMAT_UNSUPPORTED" || code == "AUDIO_INVALID_BUFFER") return "Драйвер не предоставил подходящий звук. Выберите этот же микрофон с пометкой «совместимый режим».";
            if (code == "RECOGNITION_FAILED") return "Звук поступает, но распознавание завершилось с ошибкой. Переустановите модуль субтитров и повторите запуск.";
            if (code == "MICROPHONE_MISSING") return "Микрофон отключён или переименован. Обновите список и выберите его заново.";
            if (code == "CPU_TOO_SLOW" || code == "AUDIO_BACKLOG") return "ПК не успевает распознавать речь. Субтитры остановлены. Уменьшите нагрузку и повторите запуск.";
            return "Не удалось запустить распознавание (" + code + "). Проверьте доступ к микрофону в настройках Windows и переустановите модуль при необходимости.";
        }
        public async Task StopAsync() {
            // Setting stopping and clearing the session id first makes the bound-session checks in
            // the callbacks fail, so late translation and text results are dropped rather than
            // reported.
            stopping = true; sessionId = ""; Translation.Stop(); if (capture != null) capture.Cancel();
            Process process = worker; worker = null;
            // The worker gets a shutdown request and 2.5 seconds to exit before it is killed, then
            // one more second to end so that its handle is closed; errors are ignored so the stop
            // always finishes.
            if (process != null) { try { await process.StandardInput.WriteLineAsync("{\"action\":\"shutdown\"}").ConfigureAwait(false); await process.StandardInput.FlushAsync().ConfigureAwait(false); if (!process.WaitForExit(2500)) { process.Kill(); process.WaitForExit(1000); } } catch { } if (process.HasExited) process.Close(); }
            // The flag is cleared only after the worker is gone, so Busy stays true for the whole
            // stop.
            stopping = false;
        }
        /// <summary>
        /// The disposed flag is set first so no new start or check can begin while the stop is
        /// awaited synchronously.
        /// </summary>
        public void Dispose() { disposed = true; StopAsync().GetAwaiter().GetResult(); Translation.Dispose(); api.Dispose(); }
    }
}
