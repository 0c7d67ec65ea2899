/*
 * Runs an external Python translation worker and manages how it is installed and checked. Spawn
 * starts the worker with redirected pipes. Validate and Start read its stdout as one JSON object
 * per line and react to "ready", "translation" and "error" events, while Enqueue writes translate
 * requests to its stdin. InstallAsync joins split archives from the Modules folder, extracts them
 * into ".installing" staging folders, validates them there and only then moves them into place.
 * The running worker is held in one field guarded by a lock, and the Installing and Checking flags
 * keep install, check and start from overlapping.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CalnoTo.Bridge
{
    internal sealed class TranslationService : IDisposable
    {
        private readonly AppConfig config;
        private readonly Func<string> python;
        private readonly object gate = new object();
        /// <summary>
        /// The worker that receives phrases. It is read and swapped only under gate, and it is null
        /// when no worker runs or after the current one has reported an error.
        /// </summary>
        private Process worker;
        /// <summary>
        /// The device named in the worker's ready event, which picks the text of ReadyMessage.
        /// </summary>
        private string activeDevice = "cpu";
        /// <summary>
        /// A fixed phrase sent during validation. The worker must return it unchanged in its
        /// segments' originals for the check to pass.
        /// </summary>
        private const string ProbeText = "Спасибо! У меня десять патронов.";
        public TranslationService(AppConfig config, Func<string> python) { this.config = config; this.python = python; }
        public event Action<string, bool> Changed;
        public event Action<string, string, string, object[]> Translated;
        public bool Installing { get; private set; }
        public bool Checking { get; private set; }
        public string LastDiagnostic { get; private set; }
        public string LastErrorCode { get; private set; }
        public string DirectoryPath { get { return Path.Combine(ConfigStore.DirectoryPath, "Translation", "v0.61.0"); } }
        public string GpuPath { get { return Path.Combine(ConfigStore.DirectoryPath, "TranslationGpu", "v0.61.0"); } }
        /// <summary>
        /// All three files must exist: the worker script, the model binary and the module manifest.
        /// A partly filled folder counts as not installed.
        /// </summary>
        public bool Installed { get { return File.Exists(Path.Combine(DirectoryPath, "worker.py")) && File.Exists(Path.Combine(DirectoryPath, "model", "model.bin")) && File.Exists(Path.Combine(DirectoryPath, "module.json")); } }
        /// <summary>
        /// GPU support is detected only by the presence of one CUDA library in the GPU folder.
        /// </summary>
        public bool GpuInstalled { get { return File.Exists(Path.Combine(GpuPath, "cublas64_12.dll")); } }
        /// <summary>
        /// The handler is copied to a local first, so a handler removed on another thread between
        /// the check and the call cannot lead to a null call.
        /// </summary>
        private void Notify(string message, bool error = false) { Action<string, bool> handler = Changed; if (handler != null) handler(message, error); }
        /// <summary>
        /// Starts the worker through the bootstrap script next to the executable. Both scripts must
        /// exist there, or it throws before any process starts. The caller owns the returned
        /// process.
        /// </summary>
        private Process Spawn(string root, string gpu, string device, bool check)
        {
            string bootstrap = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "translation_bootstrap.py");
            if (!File.Exists(bootstrap) || !File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "translation_worker.py"))) throw new InvalidOperationException("Не найден файл запуска переводчика. Переустановите Bridge 0.62.0.");
            // -I runs Python in isolated mode and -u unbuffers its output, so each JSON line
            // reaches the reader as soon as it is written. --self-test is added only for
            // validation runs.
            var startInfo = new ProcessStartInfo(python()) { Arguments = "-I -u \"" + bootstrap + "\" --module-dir \"" + root + "\" --device " + device + " --gpu-dir \"" + gpu + "\"" + (check ? " --self-test" : ""), WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            Process process = Process.Start(startInfo);
            // Lowering the priority is best effort, and a failure here does not stop the worker.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            // Stderr is read and discarded so that its pipe never fills and stalls the worker.
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
            return process;
        }
        /// <summary>
        /// Maps an error code to the message shown to the user. The checks run in order, so the
        /// codes listed before it win over the exit-code test, and an unknown code falls through to
        /// the generic message. Every call in this file passes an exit code of 0.
        /// </summary>
        internal static string FailureMessage(string code, int exitCode = 0)
        {
            if (code == "INPUT_FAILED" || code == "INPUT_WRITE_FAILED") return "Не удалось передать фразу переводчику. Нажмите «Проверить перевод» после остановки субтитров.";
            if (code == "PROTOCOL_CHECK_FAILED") return "Переводчик загрузился, но проверочная фраза не вернулась. Нажмите «Скопировать ошибку».";
            if (code == "TRANSLATION_FAILED") return "Не удалось перевести фразу. Русские субтитры работают. Причина доступна через «Скопировать ошибку».";
            if (code == "DELIVERY_FAILED") return "Перевод готов, но не дошёл до сайта. Проверьте подключение Bridge. Причина доступна через «Скопировать ошибку».";
            if (code == "DELIVERY_LATE") return "Перевод пришёл после завершения фразы. Для неё показан русский текст.";
            if (code == "VC_RUNTIME_MISSING") return "Не загружается Microsoft Visual C++ x64. Нажмите «Установить компонент Windows», затем повторите установку переводчика.";
            if (code == "PYTHON_VERSION" || code == "WRONG_ARCHITECTURE") return "Переводчику нужен модуль субтитров 0.61.0 для Windows x64. Обновите модуль на этой вкладке.";
            if (code == "PYTHON_DEPENDENCY_MISSING") return "Не найдена библиотека Python. Нажмите «Скопировать ошибку» — там указано, какая именно.";
            if (code == "MODULE_INCOMPLETE") return "В переводчике не хватает файлов. Повторите установку переводчика.";
            if (code == "OUT_OF_MEMORY") return "Для запуска переводчика не хватает памяти. Закройте лишние приложения и повторите попытку.";
            if (exitCode == -1073741795) return "Процессор не поддерживает одну из инструкций переводчика. Нажмите «Скопировать ошибку».";
            if (code == "MODEL_SELF_TEST_FAILED") return "Модель перевода не прошла проверку. Нажмите «Скопировать ошибку».";
            if (code == "NATIVE_LIBRARY_FAILED") return "Windows не смогла загрузить библиотеку переводчика. Нажмите «Скопировать ошибку» для точной причины.";
            return "Не удалось запустить переводчик. Нажмите «Скопировать ошибку» и пришлите результат. Повторно устанавливать субтитры пока не нужно.";
        }
        /// <summary>
        /// Rebuilds LastDiagnostic from the failure data and fills missing fields with defaults.
        /// The detail parameter is used only when the data has no detail. With no code the failure
        /// becomes TRANSLATION_START_FAILED, and an exit code of -1 prints as 0xFFFFFFFF.
        /// </summary>
        private void RecordFailure(Dictionary<string, object> data, int exitCode = 0, string detail = "")
        {
            string previous = LastDiagnostic;
            LastErrorCode = JsonUtil.String(data, "code", "TRANSLATION_START_FAILED");
            LastDiagnostic = "ZalteTra " + Program.Version + Environment.NewLine + "Translation module: 0.61.0" + Environment.NewLine + "Code: " + LastErrorCode + Environment.NewLine + "Stage: " + JsonUtil.String(data, "stage", "process") + Environment.NewLine + "Exception: " + JsonUtil.String(data, "exception", "") + Environment.NewLine + "Windows error: " + JsonUtil.Long(data, "winError", 0L) + Environment.NewLine + "Exit: 0x" + exitCode.ToString("X8") + Environment.NewLine + "Detail: " + JsonUtil.String(data, "detail", detail);
            // Logs only when the text has changed, so the same failure repeated for every phrase
            // is written once.
            if (previous != LastDiagnostic) Log.Write(LastDiagnostic);
        }
        /// <summary>
        /// Runs the worker in self-test mode and checks one full round trip, returning the
        /// translated probe text. The probe is sent only after the first ready event and under a
        /// fresh id, so no other translation can be taken for it.
        /// </summary>
        private async Task<string> Validate(string root, string gpu, string device, CancellationToken token)
        {
            Dictionary<string, object> failure = null;
            bool ready = false; string probeId = Guid.NewGuid().ToString("N"); var serializer = new JavaScriptSerializer(); string result = ""; bool success = false;
            using (var process = Spawn(root, gpu, device, true))
            {
                // A translation passes only if its segments' originals, joined with single spaces,
                // equal the probe exactly and its text is not blank. Pass or fail, the worker is
                // then told to stop. An error event is kept as the failure, and stop is sent only
                // if the worker had already become ready.
                Task reader = Task.Run(async delegate { string line; while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null) { var data = serializer.Deserialize<Dictionary<string, object>>(line); string kind = JsonUtil.String(data, "event", ""); if (kind == "ready" && !ready) { ready = true; ProcessJson.WriteLine(process, new Dictionary<string, object> { { "action", "translate" }, { "phraseId", probeId }, { "text", ProbeText } }); } else if (kind == "translation" && JsonUtil.String(data, "phraseId", "") == probeId) { var acknowledged = new List<string>(); foreach (object segment in JsonUtil.Array(data, "segments")) acknowledged.Add(JsonUtil.String(segment as Dictionary<string, object>, "original", "")); result = JsonUtil.String(data, "text", ""); success = ready && String.Join(" ", acknowledged) == ProbeText && !String.IsNullOrWhiteSpace(result); if (!success) failure = new Dictionary<string, object> { { "code", "PROTOCOL_CHECK_FAILED" }, { "stage", "round-trip" } }; ProcessJson.WriteLine(process, new Dictionary<string, object> { { "action", "stop" } }); } else if (kind == "error") { failure = data; if (ready) ProcessJson.WriteLine(process, new Dictionary<string, object> { { "action", "stop" } }); } } });
                // The check gets two minutes. A timeout or a cancelled token ends the wait on the
                // delay task, and the worker is killed.
                Task finished = await Task.WhenAny(reader, Task.Delay(120000, token)).ConfigureAwait(false);
                if (finished != reader) { try { process.Kill(); } catch { } }
                else await Task.Run(delegate { process.WaitForExit(); }).ConfigureAwait(false);
            }
            // An error reported by the worker is recorded before the throw, so the message and the
            // diagnostic match.
            if (failure != null) { RecordFailure(failure, 0, ""); throw new InvalidOperationException(FailureMessage(LastErrorCode, 0)); }
            // When no error was reported, such as after a timeout or output that ended with no
            // matching translation, nothing new is recorded and the message comes from the
            // existing LastErrorCode.
            if (!success) throw new InvalidOperationException(FailureMessage(LastErrorCode, 0));
            return result;
        }
        /// <summary>
        /// Validates the installed module, using CUDA only when the GPU library is present. The
        /// outcome is reported through Changed rather than thrown. It returns at once while a check
        /// or install is running.
        /// </summary>
        public async Task CheckAsync(CancellationToken token)
        {
            if (Checking || Installing) return;
            Checking = true; Notify("Проверяем перевод на английский. Это может занять несколько секунд.");
            try { await Validate(DirectoryPath, GpuInstalled ? GpuPath : "", GpuInstalled ? "cuda" : "cpu", token).ConfigureAwait(false); Notify("Перевод на английский работает."); }
            catch (Exception error) { Notify(error.Message, true); }
            finally { Checking = false; }
        }
        /// <summary>
        /// Installs the CPU module, plus the CUDA component when gpu is set, on a long-running
        /// background task. Errors and cancellation are reported through Changed, not thrown.
        /// </summary>
        public async Task InstallAsync(bool gpu, CancellationToken token)
        {
            if (Installing || Checking) return;
            // Any running worker is stopped first, because its install folder may be deleted and
            // replaced below.
            Installing = true; Stop();
            Notify(gpu ? "Проверяем готовый компонент видеокарты и модель перевода." : "Проверяем и подключаем модель перевода. Это может занять несколько минут.");
            try
            {
                await Task.Factory.StartNew(delegate
                {
                    // The module ships in two parts. Cutting the last four characters from the
                    // .001 name gives the name of the joined archive.
                    string module = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules", "0.61.0.zip.001");
                    if (!File.Exists(module)) throw new InvalidOperationException("В установке Bridge не найден модуль перевода.");
                    byte[] buffer = new byte[1024 * 1024]; long copied = 0;
                    // Both parts are appended in order into one archive file next to them.
                    using (var output = new FileStream(module.Substring(0, module.Length - 4), FileMode.Create, FileAccess.Write)) foreach (string part in new[] { module, module.Substring(0, module.Length - 4) + ".002" })
                    {
                        if (!File.Exists(part)) throw new InvalidOperationException("В установке Bridge не хватает части модуля перевода.");
                        // Progress is measured against a fixed constant total, and cancellation is
                        // checked after each 1 MB chunk. For example, half of that total copied
                        // shows 50%.
                        using (var input = File.OpenRead(part)) { int count; while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { output.Write(buffer, 0, count); copied += count; token.ThrowIfCancellationRequested(); Notify("Устанавливаем переводчик: " + (copied * 100 / (2192853993L + 1362982615L)) + "%."); } }
                    }
                    string root = Path.Combine(ConfigStore.DirectoryPath, "Translation"); Directory.CreateDirectory(root); string final = Path.Combine(root, "v0.61.0");
                    // A staging folder left by an earlier failed install is removed first. The
                    // joined archive is deleted once it has been extracted.
                    string staging = final + ".installing"; if (Directory.Exists(staging)) Directory.Delete(staging, true); ZipFile.ExtractToDirectory(module.Substring(0, module.Length - 4), staging); File.Delete(module.Substring(0, module.Length - 4));
                    // The GPU staging folder is cleared for every install, including a CPU-only
                    // one.
                    string gpuRoot = Path.Combine(ConfigStore.DirectoryPath, "TranslationGpu"); Directory.CreateDirectory(gpuRoot); string gpuFinal = Path.Combine(gpuRoot, "v0.61.0"); string gpuStaging = gpuFinal + ".installing"; if (Directory.Exists(gpuStaging)) Directory.Delete(gpuStaging, true);
                    if (gpu)
                    {
                        // The CUDA component uses the same two-part archive scheme and goes into
                        // its own staging folder.
                        string cuda = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules", "py311-cu124.zip.001"); if (!File.Exists(cuda)) throw new InvalidOperationException("В установке Bridge не найден готовый компонент видеокарты.");
                        copied = 0; using (var output = new FileStream(cuda.Substring(0, cuda.Length - 4), FileMode.Create, FileAccess.Write)) foreach (string part in new[] { cuda, cuda.Substring(0, cuda.Length - 4) + ".002" })
                        {
                            if (!File.Exists(part)) throw new InvalidOperationException("В установке Bridge не хватает части компонента видеокарты.");
                            using (var input = File.OpenRead(part)) { int count; while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { output.Write(buffer, 0, count); copied += count; token.ThrowIfCancellationRequested(); Notify("Подключаем видеокарту: " + (copied * 100 / (478442154L + 212836959L)) + "%."); } }
                        }
                        ZipFile.ExtractToDirectory(cuda.Substring(0, cuda.Length - 4), gpuStaging); File.Delete(cuda.Substring(0, cuda.Length - 4));
                    }
                    Notify(gpu ? "Проверяем ускорение видеокартой." : "Проверяем перевод на английский. После проверки он будет готов к запуску.", false);
                    // Validation runs against the staging folders and cannot be cancelled. If it
                    // throws, its own exception is passed on, the move below never happens and the
                    // previous install stays in place.
                    Validate(staging, gpu ? gpuStaging : "", gpu ? "cuda" : "cpu", CancellationToken.None).GetAwaiter().GetResult();
                    // The old folder is deleted and the staged one moved in only after validation
                    // has passed. The GPU folder is replaced only for a GPU install.
                    if (Directory.Exists(final)) Directory.Delete(final, true); Directory.Move(staging, final);
                    if (gpu) { if (Directory.Exists(gpuFinal)) Directory.Delete(gpuFinal, true); Directory.Move(gpuStaging, gpuFinal); }
                    else if (Directory.Exists(gpuStaging)) Directory.Delete(gpuStaging, true);
                }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default).ConfigureAwait(false);
            }
            catch (Exception error) { Notify(error.Message, true); }
            finally { Installing = false; }
        }
        /// <summary>
        /// Replaces any running worker with a new one for the given session. It does nothing when
        /// translation is disabled or an install or check is running. When the module is missing it
        /// reports that instead of starting.
        /// </summary>
        public void Start(string session)
        {
            Stop();
            if (!config.TranslationEnabled || Installing || Checking) return;
            if (!Installed) { Notify("Для перевода сначала нажмите «Установить переводчик».", true); return; }
            // Clearing the diagnostic lets a new session start without an old error. A device
            // other than cpu is used only when the GPU library exists, so a configured cuda with
            // no GPU folder gives cpu.
            LastDiagnostic = ""; LastErrorCode = ""; string device = config.TranslationDevice == "cpu" ? "cpu" : (GpuInstalled ? config.TranslationDevice : "cpu");
            Process current;
            // A failed process start is recorded as PROCESS_START_FAILED, with the exception's
            // type name and message.
            try { current = Spawn(DirectoryPath, GpuPath, device, false); }
            catch (Exception error) { RecordFailure(new Dictionary<string, object> { { "code", "PROCESS_START_FAILED" }, { "exception", error.GetType().Name } }, 0, error.Message); Notify(FailureMessage(LastErrorCode, 0), true); return; }
            // The worker is published under the same lock that Enqueue and Stop use.
            lock (gate) worker = current;
            Notify("Загружаем переводчик. Русские субтитры уже могут работать.", false);
            // The reader runs until the worker's output ends. However it ends, the worker's
            // process object is released after it.
            Task.Run(async delegate {
                // The ready flag ignores repeated ready events, so only the first one sets the
                // device and announces readiness.
                bool ready = false; var serializer = new JavaScriptSerializer();
                string line;
                while ((line = await current.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // Each line's event field selects the branch. A translation is passed to
                    // Translated with the session captured at Start, the phrase id, the text and
                    // the raw segments.
                    var data = serializer.Deserialize<Dictionary<string, object>>(line); string kind = JsonUtil.String(data, "event", "");
                    if (kind == "ready" && !ready) { ready = true; activeDevice = JsonUtil.String(data, "device", "cpu"); Notify(ReadyMessage()); }
                    else if (kind == "translation") { var segments = new List<object>(); foreach (object segment in JsonUtil.Array(data, "segments")) segments.Add(segment); Action<string, string, string, object[]> handler = Translated; if (handler != null) handler(session, JsonUtil.String(data, "phraseId", ""), JsonUtil.String(data, "text", ""), segments.ToArray()); }
                    else if (kind == "error")
                    {
                        // A worker that reported its error is no longer the current one, so later
                        // phrases are dropped instead of overwriting the error with a write failure.
                        lock (gate) if (worker == current) worker = null;
                        // Once the worker was ready, an error without an exception field is tagged
                        // with the event name, so the diagnostic does not show a blank exception.
                        if (ready) { data = data ?? new Dictionary<string, object>(); if (!data.ContainsKey("exception")) data["exception"] = kind; }
                        // The stop request goes directly to this worker, since the shared field no
                        // longer points to it.
                        RecordFailure(data, 0, ""); Notify(FailureMessage(LastErrorCode, 0), true); ProcessJson.WriteLine(current, new Dictionary<string, object> { { "action", "stop" } });
                    }
                }
            }).ContinueWith(delegate { current.Dispose(); });
        }
        /// <summary>
        /// Sends one phrase to the current worker under the lock. With no worker the phrase is
        /// dropped without notice. A write failure is recorded as INPUT_WRITE_FAILED instead of
        /// being thrown.
        /// </summary>
        public void Enqueue(string id, string text) { lock (gate) if (worker != null) { try { ProcessJson.WriteLine(worker, new Dictionary<string, object> { { "action", "translate" }, { "phraseId", id }, { "text", text } }); } catch (Exception error) { RecordFailure(new Dictionary<string, object> { { "code", "INPUT_WRITE_FAILED" }, { "stage", "input" }, { "exception", error.GetType().Name } }, 0, ""); Notify(FailureMessage(LastErrorCode, 0), true); } } }
        private string ReadyMessage() { return activeDevice == "cuda" ? "Перевод на английский · видеокарта NVIDIA" : "Перевод на английский · процессор, до 2 потоков"; }
        /// <summary>
        /// Records a failed delivery. The HTTP status is included only when the error is a
        /// BridgeApiException and is 0 otherwise.
        /// </summary>
        public void DeliveryFailed(Exception error)
        {
            var apiError = error as BridgeApiException; var data = new Dictionary<string, object> { { "code", "DELIVERY_FAILED" }, { "stage", "website" }, { "exception", error.GetType().Name } };
            RecordFailure(data, 0, "HTTP status: " + (apiError == null ? 0 : apiError.StatusCode));
            Notify(FailureMessage(LastErrorCode, 0), true);
        }
        /// <summary>
        /// A late delivery is reported as DELIVERY_LATE. An accepted delivery after an earlier
        /// failure clears the diagnostic and restores the ready message, so a shown error goes away
        /// once delivery works again.
        /// </summary>
        public void DeliveryCompleted(bool accepted)
        {
            if (!accepted) { RecordFailure(new Dictionary<string, object> { { "code", "DELIVERY_LATE" }, { "stage", "website" } }, 0, ""); Notify(FailureMessage(LastErrorCode, 0), true); }
            else if (!String.IsNullOrEmpty(LastDiagnostic)) { LastDiagnostic = ""; LastErrorCode = ""; Notify(ReadyMessage()); }
        }
        /// <summary>
        /// Takes the worker out of the field under the lock, closes its stdin and gives it 100 ms
        /// to exit before killing it, ignoring errors. Its process object is disposed by the reader
        /// task started in Start.
        /// </summary>
        public void Stop() { Process current; lock (gate) { current = worker; worker = null; } if (current != null) try { current.StandardInput.Close(); if (!current.WaitForExit(100)) current.Kill(); } catch { } }
        public void Dispose() { Stop(); }
    }
}
