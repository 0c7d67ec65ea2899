/*
 * Runs a local avatar module: it downloads and checks a versioned package, serves it through a
 * local host, and feeds it microphone levels and camera-tracking state. AvatarService keeps one
 * lock, sync, over the flags active, checking, installing, starting and stopping, the scene
 * descriptor, the audio level and the host. Nearly every state change is followed by Refresh, so
 * the UI can re-read Busy and the other properties. A session usually runs CheckAsync or
 * StartCameraAsync first, then StartAsync, then StopAsync. sessionStop holds the cancellation
 * source of the pending check or start, so a stop can cut it short. The host pulls StateJson on
 * demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CalnoTo.Bridge
{
    /// <summary>
    /// One entry of the model picker; ToString returns Title, so a list control can show the object
    /// directly.
    /// </summary>
    internal sealed class AvatarModelChoice
    {
        public string Id;
        public string Title;
        public string File;
        public override string ToString() { return Title; }
    }

    internal sealed class AvatarService : IDisposable
    {
        /// <summary>
        /// The order and count of this array matter: ValidateAsync requires the module catalog to
        /// list exactly this many models, and it opens each File under the models folder.
        /// </summary>
        public static readonly AvatarModelChoice[] Models = new[]
        {
            new AvatarModelChoice { Id = "vita", Title = "Вита · кибер-ушки", File = "Vita.vrm" },
            new AvatarModelChoice { Id = "victoria", Title = "Аврора · светлые волосы", File = "Victoria_Rubin.vrm" },
            new AvatarModelChoice { Id = "shibu", Title = "Мика · тёмные волосы", File = "AvatarSample_A.vrm" },
            new AvatarModelChoice { Id = "fumiriya", Title = "Рэн · парень", File = "AvatarSample_C.vrm" },
            new AvatarModelChoice { Id = "cat", Title = "Кот", File = "WeirdCat.vrm" },
            new AvatarModelChoice { Id = "octopus", Title = "Осьминог · фиолетовый", File = "Octopus.glb" }
        };

        /// <summary>
        /// Changed carries a status message and whether it is an error, Level carries the
        /// microphone level scaled to 0..100, and ControlsChanged asks the UI to re-read the state
        /// properties.
        /// </summary>
        public event Action<string, bool> Changed;
        public event Action<int> Level;
        public event Action ControlsChanged;
        public readonly AvatarTracking Tracking;

        private readonly AppConfig config;
        private readonly AvatarMicrophone microphone = new AvatarMicrophone();
        private readonly object sync = new object();
        /// <summary>
        /// Replaced as a whole by UpdateScene and never changed here, so StateJson copies it before
        /// adding live keys.
        /// </summary>
        private Dictionary<string, object> scene = new Dictionary<string, object>();
        private AvatarHost host;
        /// <summary>
        /// level is the latest microphone value; peak is the highest value since the current check
        /// began, and StopCoreAsync resets both to zero.
        /// </summary>
        private double level, peak;
        private DateTime lastAudio = DateTime.MinValue;
        private bool active, checking, installing, starting, receivedAudio, stopping;
        /// <summary>
        /// Each camera check raises this counter, so a delayed auto-stop armed by FinishCameraCheck
        /// only acts if no newer check has begun since.
        /// </summary>
        private int checkGeneration;
        private CancellationTokenSource sessionStop;

        public AvatarService(AppConfig config)
        {
            this.config = config;
            Tracking = new AvatarTracking(config);
            Tracking.Changed += (message, error) => Notify(message, error);
            Tracking.ControlsChanged += Refresh;
            // When tracking fails, the flags are cleared under the lock, but devices and the host
            // are left to StopAsync.
            Tracking.Failed += () =>
            {
                lock (sync) { active = false; checking = false; level = 0; }
                Refresh();
            };
            // Stores the level and its timestamp for StateJson, raises peak, then reports the
            // value times 800, capped at 100: 0.05 gives 40, and 0.2 gives 160, which is capped to
            // 100.
            microphone.Level += value =>
            {
                lock (sync) { level = value; peak = Math.Max(peak, value); lastAudio = DateTime.UtcNow; receivedAudio = true; }
                var handler = Level;
                if (handler != null) handler((int)Math.Min(100, value * 800));
            };
            // A microphone failure clears active and level and reports the message as an error.
            microphone.Failed += message =>
            {
                lock (sync) { active = false; level = 0; }
                Notify(message, true);
                Refresh();
            };
        }

        public bool Installed
        {
            // Both catalog.json and renderer.js must exist in the versioned folder;
            // InstalledVersion asks ModulePackage only when either is missing.
            get { return File.Exists(Path.Combine(DirectoryPath, "catalog.json")) && File.Exists(Path.Combine(DirectoryPath, "renderer.js")); }
        }
        public string InstalledVersion
        {
            get { return Installed ? Program.Version : ModulePackage.InstalledVersion(DirectoryPath, "catalog.json", "renderer.js"); }
        }
        public string DirectoryPath
        {
            // Each bridge version has its own avatar folder, so a new Program.Version makes
            // Installed false until the matching module is installed.
            get { return Path.Combine(ConfigStore.DirectoryPath, "avatar", Program.Version); }
        }
        public bool Running { get { lock (sync) return active; } }
        public bool Checking { get { lock (sync) return checking; } }
        public bool Installing { get { lock (sync) return installing; } }
        public bool Starting { get { lock (sync) return starting; } }
        public bool Enabled { get { lock (sync) return JsonUtil.Bool(scene, "enabled", false); } }
        /// <summary>
        /// Tracking install and device listing also count, so no check or start can begin while the
        /// camera module is changing.
        /// </summary>
        public bool Busy
        {
            get
            {
                lock (sync)
                {
                    return active || checking || installing || starting || stopping ||
                        Tracking.Installing || Tracking.Listing;
                }
            }
        }
        /// <summary>
        /// "fox" is mapped to "octopus", and any id not in Models falls back to "vita"; for example
        /// "dragon" becomes "vita".
        /// </summary>
        public static string ModelId(string value)
        {
            if (value == "fox") value = "octopus";
            return Array.Exists(Models, m => m.Id == value) ? value : "vita";
        }
        public string Url
        {
            // Empty until EnsureHost has created a host; the query carries the bridge version and
            // the host's asset revision.
            get { lock (sync) return host == null ? "" : host.Url + "?bridge=" + Program.Version + "&assets=" + host.AssetRevision; }
        }

        /// <summary>
        /// The avatar tab's install buttons: the motion-capture module, or the avatar module.
        /// </summary>
        public Task InstallAsync(CancellationToken token, bool tracking) { return tracking ? Tracking.InstallAsync(token) : InstallAsync(token); }

        /// <summary>
        /// The installing flag is a reentry guard: a second call while one runs throws. The finally
        /// block always clears the flag and refreshes the UI.
        /// </summary>
        public async Task InstallAsync(CancellationToken token)
        {
            lock (sync) { if (installing) throw new InvalidOperationException("Установка уже выполняется."); installing = true; }
            Refresh();
            try
            {
                // Returns early if the module is present and not marked as removed; the finally
                // block still clears installing.
                if (Installed && !ModulePackage.Removed(DirectoryPath)) return;
                Status("Скачивание и проверка модели…");
                string final = DirectoryPath, root = Path.GetDirectoryName(final),
                    temp = Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                HttpClient client = AppHttp.Client();
                byte[] bytes; string expected;
                // The Ticks value makes each request URL unique. Only headers are awaited first,
                // so the version is checked before the body is read.
                using (HttpResponseMessage response = await client.GetAsync(
                    config.ServiceBaseUrl + "/api/avatar/releases/download?v=" + DateTime.Now.Ticks, HttpCompletionOption.ResponseHeadersRead, token)
                    .ConfigureAwait(false))
                {
                    string ver = AppDownload.VersionFromHeaders(response); AppDownload.AssertVersion(ver);
                    bytes = await response.Content.ReadAsByteArrayAsync();
                    expected = AppDownload.HeaderValue(response, "X-Sylania-SHA256");
                }
                // The hash is compared without regard to case, so upper- and lower-case hex
                // digests both match.
                if (!string.Equals(AppDownload.Sha256(bytes), expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Контрольная сумма не совпала.");
                using (var archive = new ZipArchive(new MemoryStream(bytes)))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string name = AppDownload.UnpackZipEntry(temp, entry);
                    // Every entry name must start with Avatar-, the current version and a slash;
                    // the first entry that does not aborts the install.
                    if (!name.StartsWith("Avatar-" + Program.Version + "/")) throw new InvalidOperationException("Неверный состав архива.");
                }
                // Validation runs on the temporary folder before the swap, so a package that fails
                // it never replaces the installed folder.
                await ValidateAsync(temp, token).ConfigureAwait(false);
                Program.ReplaceFolder(final, Path.Combine(root, ".old-" + Guid.NewGuid().ToString("N")), temp);
                ModulePackage.ClearRemoved(final);
                // Removes other Avatar- folders, keeping only the current version.
                Program.CleanupLegacyFolders(Path.GetDirectoryName(final), new[] { Program.Version }, "Avatar-");
                // Closes any running host so that the next EnsureHost serves the newly installed
                // files.
                CloseHost();
                Status("Модуль аватара установлен.");
            }
            catch (Exception error) { Notify(Program.Friendly(error), true); throw; }
            finally { lock (sync) installing = false; Refresh(); }
        }

        /// <summary>
        /// All checks run synchronously and the method returns a completed task; the token is
        /// checked only once, before any file is read.
        /// </summary>
        internal static Task ValidateAsync(string path, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var serializer = new JavaScriptSerializer();
            var catalog = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(path, "catalog.json")));
            // The catalog must report Program.Version and list as many models as Models does.
            // Otherwise the module is rejected as the wrong version.
            if (JsonUtil.String(catalog, "version", "") != Program.Version || JsonUtil.Array(catalog, "models").Length != Models.Length)
                throw new InvalidOperationException("Неверная версия модуля аватара.");
            foreach (AvatarModelChoice model in Models)
            {
                using (FileStream file = File.OpenRead(Path.Combine(path, "models", model.File)))
                {
                    byte[] magic = new byte[4];
                    // Each model must be 1,000 to 50,000,000 bytes long and start with the ASCII
                    // bytes glTF, the header of binary glTF, which both the .vrm and .glb files
                    // here use.
                    if (file.Length < 1000 || file.Length > 50000000 || file.Read(magic, 0, 4) != 4 || Encoding.ASCII.GetString(magic) != "glTF")
                        throw new InvalidOperationException("Повреждена модель «" + model.Title + "».");
                }
            }
            if (!File.Exists(Path.Combine(path, "renderer.js")) || !File.Exists(Path.Combine(path, "index.html")))
                throw new InvalidOperationException("В модуле отсутствует проигрыватель.");
            return Task.CompletedTask;
        }

        public void UpdateScene(Dictionary<string, object> descriptor)
        {
            // A null descriptor becomes an empty dictionary, so StateJson and Report never read
            // from null.
            lock (sync) scene = descriptor ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Does nothing once a host exists. It tries the saved port first and, on a socket error,
        /// asks for port 0, letting the system pick one. It then saves the port actually bound, so
        /// later runs try it first.
        /// </summary>
        public void EnsureHost()
        {
            lock (sync)
            {
                if (host != null) return;
                if (!Installed) throw new InvalidOperationException("Сначала установите модуль аватара в Bridge.");
                try
                {
                    host = new AvatarHost(DirectoryPath, config.AvatarSecret, config.AvatarPort, StateJson);
                }
                catch (System.Net.Sockets.SocketException)
                {
                    host = new AvatarHost(DirectoryPath, config.AvatarSecret, 0, StateJson);
                }
                config.AvatarPort = host.Port; ConfigStore.Save(config);
            }
        }

        public void OpenPreview()
        {
            EnsureHost();
            // Url already contains a query string, so the preview flag is appended with an
            // ampersand.
            Program.OpenUrl(Url + "&preview=1");
        }

        /// <summary>
        /// The lock marks the start and creates a fresh cancellation source that StopAsync can
        /// cancel while tracking is still starting.
        /// </summary>
        public async Task StartAsync(string key)
        {
            lock (sync)
            {
                if (active || starting || stopping || Tracking.Installing) throw new InvalidOperationException("Аватар уже выполняет другую операцию.");
                starting = true;
                sessionStop = new CancellationTokenSource();
            }
            Refresh();
            try
            {
                // While a check is running, the host is already up, so it is not created again
                // here.
                if (!checking) EnsureHost();
                if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Выберите микрофон.");
                // With tracking enabled, the camera starts before the microphone; combo mode also
                // passes the microphone key and the hand-camera setting.
                if (Tracking.Enabled)
                {
                    checking = false;
                    if (string.Equals(config.AvatarInputMode, "combo", StringComparison.OrdinalIgnoreCase))
                        await Tracking.StartComboAsync(key, config.AvatarHandCamera, sessionStop.Token).ConfigureAwait(false);
                    else
                        await Tracking.StartAsync(sessionStop.Token).ConfigureAwait(false);
                    // If tracking started but holds no camera, the start is treated as failed.
                    if (Tracking.Usage == AvatarTracking.CameraUsage.None) throw new InvalidOperationException("Камера уже занята.");
                }
                microphone.Start(key);
                lock (sync)
                {
                    checking = false;
                    active = true;
                    starting = false;
                    sessionStop = null;
                }
                Notify("Аватар запущен.", false);
            }
            catch (Exception error)
            {
                // Camera ownership is read before tracking stops; the preview is switched off only
                // when the avatar itself did not hold the camera.
                bool own = Tracking.Usage == AvatarTracking.CameraUsage.Avatar;
                microphone.Stop();
                // Errors during cleanup are ignored, so the rethrown exception is always the one
                // that made the start fail.
                try { await Tracking.StopAsync().ConfigureAwait(false); } catch { }
                if (!own) Tracking.SetPreview(false);
                lock (sync) { active = false; checking = false; starting = false; level = 0; sessionStop = null; }
                CloseHost();
                Notify(Program.Friendly(error), true);
                Refresh();
                throw;
            }
            Refresh();
        }

        /// <summary>
        /// Returns at once, without any message, when the service is busy. Otherwise it listens for
        /// eight seconds and reports whether any audio arrived and whether its peak reached the
        /// threshold.
        /// </summary>
        public async Task CheckAsync(string key, CancellationToken token)
        {
            CancellationTokenSource session;
            lock (sync)
            {
                if (Busy) return;
                checking = true;
                peak = level = 0;
                receivedAudio = false;
                // The linked source lets either the caller's token or StopAsync end the
                // eight-second wait.
                sessionStop = session = CancellationTokenSource.CreateLinkedTokenSource(token);
            }
            Refresh();
            try
            {
                EnsureHost();
                await microphone.StopAsync().ConfigureAwait(false);
                microphone.Start(key);
                Notify("Проверка 8 секунд. Говорите обычным голосом. В эфире аватар пока скрыт.", false);
                // Cancelling makes Delay throw, which skips the verdict; the finally block still
                // runs.
                await Task.Delay(8000, session.Token).ConfigureAwait(false);
                double loudest; bool heard;
                lock (sync) { loudest = peak; heard = receivedAudio; }
                // No audio gives an error, and a peak under the threshold gives an error too: with
                // a threshold of 0.02, a peak of 0.01 reports a signal that is too quiet, while
                // 0.05 reports that the voice is heard.
                Notify(!heard ? "Микрофон не передал звук. Проверьте устройство и доступ к нему в Windows." :
                    loudest < config.AvatarThreshold ? "Сигнал слишком тихий. Проверьте микрофон или выберите «Тихий голос»." :
                    "Голос слышно. Теперь нажмите «Начать».",
                    !heard || loudest < config.AvatarThreshold);
            }
            finally
            {
                // A start during the check has taken the microphone over, so it stays on.
                bool started;
                lock (sync) started = active || starting;
                if (!started) await microphone.StopAsync().ConfigureAwait(false);
                lock (sync)
                {
                    checking = false; level = 0;
                    // A start during the check has put its own source in sessionStop, so the field
                    // is cleared only if it still holds this check's source.
                    if (sessionStop == session) sessionStop = null;
                }
                session.Dispose();
                Refresh();
            }
        }

        /// <summary>
        /// With check false, the call goes straight to StartAsync. Otherwise it opens a camera
        /// preview as a check, and FinishCameraCheck arms a timed stop.
        /// </summary>
        public async Task StartCameraAsync(string key, bool hands, bool check,
            CancellationToken token, bool body = false)
        {
            if (!check)
            {
                await StartAsync(key).ConfigureAwait(false);
                return;
            }
            lock (sync)
            {
                if (Busy) throw new InvalidOperationException("Аватар уже занят.");
                checking = true;
                checkGeneration++;
                sessionStop = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The token is rebound to the linked source, so StopAsync can also cancel the
                // preview start.
                token = sessionStop.Token;
            }
            Refresh();
            try
            {
                EnsureHost();
                if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Выберите микрофон.");
                // This picks the label for the preview. When both hands and body are requested,
                // the "hand + body" label is passed even in combo mode.
                string mode = string.Equals(config.AvatarInputMode, "combo", StringComparison.OrdinalIgnoreCase) ? "Комбо" :
                    hands && body ? "Рука + тело" : hands ? "Рука" : body ? "Тело" : "Лицо";
                if (!await Tracking.TryStartPreviewAsync(hands && body ? "Рука + тело" : mode, token).ConfigureAwait(false))
                    throw new InvalidOperationException("Камера уже занята.");
                FinishCameraCheck();
            }
            catch (Exception error)
            {
                // A start during the check has taken the camera over: the check just ends, and the
                // session keeps the camera.
                lock (sync) if (active || starting) return;
                try { await Tracking.StopAsync().ConfigureAwait(false); } catch { }
                Tracking.SetPreview(false);
                lock (sync) { checking = false; sessionStop = null; }
                Notify(Program.Friendly(error), true);
                Refresh();
                throw;
            }
        }

        /// <summary>
        /// Always turns the preview off. Only if a check is still running without a session does it
        /// announce the result and arm a 60-second timer. The timer passes the captured generation
        /// to StopCoreAsync, which returns without stopping if a session started or a newer check
        /// began.
        /// </summary>
        public void FinishCameraCheck()
        {
            Tracking.SetPreview(false);
            int generation;
            lock (sync)
            {
                if (!checking || active || starting) return;
                generation = checkGeneration;
            }
            Notify("Камера проверена. Нажмите «Начать» или «Остановить». Без запуска она отключится через минуту.", false);
            Task.Run(async () =>
            {
                await Task.Delay(60000).ConfigureAwait(false);
                await StopCoreAsync(generation).ConfigureAwait(false);
            });
        }

        public Task StopAsync() { return StopCoreAsync(null); }
        /// <summary>
        /// A null expectedCheck means a stop the user asked for; a number means the timer from
        /// FinishCameraCheck, which only stops the check of that generation.
        /// </summary>
        private async Task StopCoreAsync(int? expectedCheck)
        {
            CancellationTokenSource session;
            lock (sync)
            {
                if (expectedCheck != null && (!checking || active || starting || checkGeneration != expectedCheck.Value)) return;
                // A stop that arrives while another is in progress returns at once, leaving the
                // first to finish.
                if (stopping) return;
                stopping = true;
                session = sessionStop;
            }
            Refresh();
            // Cancelling first ends any pending start wait or check delay before the devices are
            // released. A check that ended meanwhile has already disposed its source.
            if (session != null) try { session.Cancel(); } catch (ObjectDisposedException) { }
            try
            {
                microphone.Stop();
                await Tracking.StopAsync().ConfigureAwait(false);
                lock (sync)
                {
                    // All session flags and audio values are reset together under the lock, so
                    // readers never see a half-stopped state.
                    active = false;
                    checking = false;
                    starting = false;
                    stopping = false;
                    level = 0;
                    peak = 0;
                    receivedAudio = false;
                    sessionStop = null;
                }
                if (session != null) session.Dispose();
                CloseHost();
                Notify(expectedCheck == null ? "Аватар остановлен." : "Проверка камеры остановлена.", false);
            }
            catch (Exception error)
            {
                // On failure only stopping is cleared, so another stop can be tried; the other
                // flags keep their values.
                lock (sync) stopping = false;
                Notify(Program.Friendly(error), true);
                Refresh();
                throw;
            }
        }

        /// <summary>
        /// Framing is read from the nested options dictionary, and layoutRevision is -1 when the
        /// scene has none.
        /// </summary>
        public Dictionary<string, object> Report()
        {
            lock (sync)
            {
                return new Dictionary<string, object> {
                    { "modelId", ModelId(config.AvatarModel) },
                    { "installed", Installed },
                    { "running", Running },
                    { "framing", JsonUtil.String(JsonUtil.Dictionary(scene, "options"), "framing", "") },
                    { "layoutRevision", JsonUtil.Long(scene, "layoutRevision", -1) }
                };
            }
        }

        private string StateJson()
        {
            lock (sync)
            {
                // The level counts only if audio arrived within the last 0.7 seconds; otherwise
                // the avatar is treated as silent.
                double playing = (DateTime.UtcNow - lastAudio).TotalSeconds < 0.7 ? level : 0;
                // Copying the scene keeps the live keys out of the stored descriptor; the live
                // keys overwrite scene keys of the same name.
                var state = new Dictionary<string, object>(scene);
                state["modelId"] = ModelId(config.AvatarModel);
                state["running"] = active;
                state["checking"] = checking;
                // The level above the threshold is scaled by 9 and clamped to 0..1: with a
                // threshold of 0.02, a level of 0.08 gives 0.54, and 0.2 gives 1.62, clamped to 1.
                state["level"] = Math.Max(0, Math.Min(1, (playing - config.AvatarThreshold) * 9));
                state["tracking"] = Tracking.Snapshot();
                state["inputMode"] = config.AvatarInputMode;
                return new JavaScriptSerializer().Serialize(state);
            }
        }
        private void CloseHost()
        {
            lock (sync)
            {
                if (host != null) host.Dispose(); host = null;
            }
        }
        /// <summary>
        /// Each handler is copied to a local before the null check, so an unsubscribe on another
        /// thread cannot cause a null call.
        /// </summary>
        private void Notify(string message, bool error) { Action<string, bool> handler = Changed; if (handler != null) handler(message, error); }
        private void Refresh() { Action handler = ControlsChanged; if (handler != null) handler(); }
        private void Status(string message) { Notify(message, false); }
        /// <summary>
        /// Tracking and the microphone are released before the host is closed.
        /// </summary>
        public void Dispose() { Tracking.Dispose(); microphone.Dispose(); CloseHost(); }
    }

    /// <summary>
    /// One entry of the camera picker; Virtual marks a virtual camera, and ToString shows Name.
    /// </summary>
    internal sealed class AvatarCameraChoice
    {
        public string Key;
        public string Name;
        public bool Virtual;
        public AvatarCameraChoice(string key, string name, bool isVirtual) { Key = key; Name = name; Virtual = isVirtual; }
        public override string ToString() { return Name; }
    }
}
