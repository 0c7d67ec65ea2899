/*
 * Runs a background loop that keeps a paired device in touch with a remote service and drives OBS
 * from what it receives. Each pass updates now-playing data, checks or reconnects OBS, polls the
 * API with a cursor, turns the returned scene into frame descriptors, places the avatar, and runs
 * queued commands, sending each result back. Frame lists and status sit behind one lock and are
 * handed out as copies, and changes reach listeners through events. Public methods let the UI
 * pair, set up and connect OBS, and apply frames on demand, and Dispose cancels the one token that
 * every OBS and API call shares.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoTo.Bridge
{
    internal sealed class BridgeService : IDisposable
    {
        private readonly AppConfig config;
        private readonly ApiClient api;
        private readonly ObsClient obs = new ObsClient();
        /// <summary>
        /// Cancelled only by Dispose; every API, OBS and delay call in this class takes its token,
        /// so cancelling it ends the loop and any call in progress.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Guards status, currentFrames and activeActivityId; readers get copies made under this
        /// lock.
        /// </summary>
        private readonly object sync = new object();
        private Task loop;
        private BridgeStatus status = new BridgeStatus();
        private List<FrameDescriptor> currentFrames = new List<FrameDescriptor>();
        private string activeActivityId = "";
        /// <summary>
        /// False until the first non-empty scene, so FramesChanged fires once even when that
        /// scene's revision is empty and matches the initial lastSceneRevision.
        /// </summary>
        private bool hasSceneSnapshot;
        private string lastSceneRevision = "";
        /// <summary>
        /// Revision last pushed to OBS by automatic frame sync; cleared by FrameSettingsChanged so
        /// the same revision is applied again.
        /// </summary>
        private string lastAutoRevision = "";
        /// <summary>
        /// Bumped on every settings change; an automatic sync compares it before and after to tell
        /// whether settings moved while it ran.
        /// </summary>
        private int frameSettingsVersion;
        /// <summary>
        /// Poll position sent to the API; reset to 0 on pairing and forgetting, otherwise taken
        /// from each poll response.
        /// </summary>
        private long cursor;
        /// <summary>
        /// Keeps at most one automatic frame sync running; a scene that arrives meanwhile is left
        /// for a later poll.
        /// </summary>
        private bool autoSyncInFlight;
        /// <summary>
        /// Earliest time for the next automatic OBS connect attempt; MinValue lets the first loop
        /// pass try at once.
        /// </summary>
        private DateTime nextObsAttempt = DateTime.MinValue;
        private string avatarWidgetUrl = "";
        /// <summary>
        /// Last placement message raised, used to suppress repeats from the per-poll avatar sync.
        /// </summary>
        private string avatarMessage = "";
        /// <summary>
        /// Arrival order of remembered command ids, used to evict the oldest once more than 200 are
        /// kept.
        /// </summary>
        private readonly Queue<string> recentCommandOrder = new Queue<string>();
        private readonly Dictionary<string, CommandResult> recentCommandResults = new Dictionary<string, CommandResult>();
        public readonly AvatarService Avatar;
        public readonly NowPlayingService NowPlaying;

        /// <summary>
        /// Outcome of a command already run, kept so a redelivered command is acknowledged again
        /// without running twice.
        /// </summary>
        private sealed class CommandResult
        {
            public bool Ok;
            public string Message = "";
        }

        public BridgeService(AppConfig config)
        {
            this.config = config;
            api = new ApiClient(config);
            Avatar = new AvatarService(config);
            NowPlaying = new NowPlayingService(config);
        }

        public event Action<BridgeStatus> StatusChanged;
        public event Action<List<FrameDescriptor>> FramesChanged;
        public event Action<string, bool> Notification;
        public event Action<string, bool> AvatarPlacementChanged;

        public AppConfig Config { get { return config; } }
        public bool IsPaired { get { return !String.IsNullOrEmpty(config.DeviceToken); } }

        public void Start()
        {
            // Only the first call starts the loop; later calls find loop set and do nothing.
            if (loop == null) loop = Task.Run(RunAsync);
        }

        public BridgeStatus GetStatus()
        {
            // The copy is built under the lock so callers never see a half-updated status; Avatar
            // and NowPlaying reports are fetched fresh on each call.
            lock (sync)
            {
                return new BridgeStatus
                {
                    ServiceState = status.ServiceState,
                    ServiceMessage = status.ServiceMessage,
                    Obs = status.Obs,
                    Avatar = Avatar.Report(),
                    NowPlaying = NowPlaying.Report(),
                    LastSyncAt = status.LastSyncAt
                };
            }
        }

        public List<FrameDescriptor> GetFrames()
        {
            // Returns a new list so callers can enumerate while ParseScene swaps in a new frame
            // list.
            lock (sync) return new List<FrameDescriptor>(currentFrames);
        }

        public List<FrameDescriptor> GetActiveFrames()
        {
            lock (sync)
            {
                return currentFrames.FindAll(delegate (FrameDescriptor frame) {
                    // A frame counts as active if its activity was flagged active or is the
                    // scene's current activity.
                    return frame.ActivityActive || frame.ActivityId == activeActivityId;
                });
            }
        }

        public void FrameSettingsChanged()
        {
            // Clearing the revision makes the next poll's ParseScene run an automatic sync even if
            // the scene revision did not change.
            lastAutoRevision = "";
            Interlocked.Increment(ref frameSettingsVersion);
        }

        public async Task PairAsync(string code)
        {
            // Input such as " abc-234 " becomes "ABC-234", seven characters, and passes; a code
            // without its dash has six and is rejected before any network call.
            string normalized = (code ?? "").Trim().ToUpperInvariant();
            if (normalized.Length != 7) throw new InvalidOperationException("Введите код вида ABC-234");
            await api.PairAsync(normalized, stop.Token).ConfigureAwait(false);
            // Starts polling from zero for the newly paired device.
            cursor = 0;
            SetServiceStatus("connecting", "Кабинет подключён, устанавливаем постоянную связь");
            Notify("Bridge подключён к кабинету", false);
        }

        public void ForgetLocalPairing()
        {
            // With the token empty IsPaired turns false, so the next loop pass stops polling and
            // shows the disconnected state.
            config.DeviceToken = "";
            config.DeviceId = "";
            config.StreamerKey = "";
            ConfigStore.Save(config);
            cursor = 0;
            SetServiceStatus("disconnected", "Введите новый одноразовый код из Студии");
        }

        /// <summary>
        /// Stores the OBS address and password (the password only in its protected form) for the
        /// next connect.
        /// </summary>
        public void ConfigureObs(string url, string password)
        {
            // Null becomes an empty string and the URL is trimmed; the new values take effect on
            // the next connect, not on a live connection.
            config.ObsWebSocketUrl = (url ?? "").Trim();
            config.ObsPassword = password ?? "";
            ConfigStore.Save(config);
        }

        public async Task<ObsStatus> ConnectObsAsync()
        {
            // Connection errors propagate to the caller, and nextObsAttempt is then left
            // unchanged.
            ObsStatus result = await obs.ConnectAsync(config.ObsWebSocketUrl, config.ObsPassword, stop.Token).ConfigureAwait(false);
            SetObsStatus(result);
            try
            {
                // Recovery failures are logged rather than thrown, so a working connection is
                // still reported as the result.
                await obs.RecoverCameraTransactionsAsync(config, stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Write("Незавершённая камера требует внимания: " + ex.Message);
            }
            // After a manual or automatic connect, the loop waits 15 seconds before its own next
            // connect attempt.
            nextObsAttempt = DateTime.UtcNow.AddSeconds(15);
            return result;
        }

        public async Task<ObsSceneInventory> GetObsInventoryAsync()
        {
            // Connects on demand; a connection failure propagates instead of querying a closed
            // socket.
            if (!obs.IsConnected) await ConnectObsAsync().ConfigureAwait(false);
            return await obs.GetInventoryAsync(stop.Token).ConfigureAwait(false);
        }

        public async Task<string> RunActionAsync(string actionId)
        {
            if (!obs.IsConnected) await ConnectObsAsync().ConfigureAwait(false);
            string message;
            // Only these six action ids are handled; any other id throws, and HandleCommandsAsync
            // reports that message back as a failed result.
            switch (actionId)
            {
                case "refresh-widget": message = await obs.RefreshWidgetAsync(stop.Token).ConfigureAwait(false); break;
                case "show-widget-source": message = await obs.SetWidgetVisibilityAsync("show", stop.Token).ConfigureAwait(false); break;
                case "hide-widget-source": message = await obs.SetWidgetVisibilityAsync("hide", stop.Token).ConfigureAwait(false); break;
                case "toggle-widget-source": message = await obs.SetWidgetVisibilityAsync("toggle", stop.Token).ConfigureAwait(false); break;
                // Uses the frames of the active activity at the moment the command runs.
                case "apply-frame-layout": message = await obs.ApplyFrameLayoutAsync(GetActiveFrames(), config, stop.Token).ConfigureAwait(false); break;
                case "restore-frame-layout": message = await obs.RestoreFrameLayoutAsync(config, stop.Token).ConfigureAwait(false); break;
                default: throw new InvalidOperationException("Эта команда не поддерживается установленной версией Bridge");
            }
            // Status is refreshed after the action so the UI reflects visibility or layout changes
            // it made.
            SetObsStatus(await obs.RefreshStatusAsync(stop.Token).ConfigureAwait(false));
            return message;
        }

        public async Task<CameraPreviewData> GetCameraPreviewAsync(FrameBinding binding)
        {
            if (!obs.IsConnected) await ConnectObsAsync().ConfigureAwait(false);
            return await obs.GetCameraPreviewAsync(binding, stop.Token).ConfigureAwait(false);
        }

        public async Task<string> ApplyFrameAsync(string activityId, string frameId)
        {
            if (!obs.IsConnected) await ConnectObsAsync().ConfigureAwait(false);
            List<FrameDescriptor> target;
            // Matching frames are copied under the lock so the list stays stable while OBS is
            // updated outside it.
            lock (sync)
            {
                target = currentFrames.FindAll(delegate (FrameDescriptor frame) {
                    return frame.ActivityId == activityId && frame.Id == frameId;
                });
            }
            // Happens when a newer scene removed the frame or its activity since the caller last
            // listed frames.
            if (target.Count == 0) throw new InvalidOperationException("Рамка больше не найдена в текущем дизайне");
            string result = await obs.ApplyFrameLayoutAsync(target, config, false, stop.Token).ConfigureAwait(false);
            SetObsStatus(await obs.RefreshStatusAsync(stop.Token).ConfigureAwait(false));
            return result;
        }

        private async Task RunAsync()
        {
            // Each pass is one poll cycle; successful passes go straight to the next poll, while
            // errors and the unpaired state add a delay.
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    NowPlaying.Update();
                    // OBS is checked before the pairing check, so OBS status keeps updating even
                    // while the device is unpaired.
                    await EnsureObsConnectionAsync().ConfigureAwait(false);
                    if (!IsPaired)
                    {
                        SetServiceStatus("disconnected", "Откройте Студию → Подключения и введите одноразовый код");
                        await DelayAsync(1500).ConfigureAwait(false);
                        continue;
                    }

                    BridgeStatus current = GetStatus();
                    // Only a non-connected state is overwritten, so a healthy connection does not
                    // flicker through "connecting" on each pass.
                    if (current.ServiceState != "connected")
                        SetServiceStatus("connecting", String.IsNullOrEmpty(current.LastSyncAt) ? "Подключаемся к кабинету…" : "Восстанавливаем связь с кабинетом…");
                    // GetStatus is called again so the poll carries the status just set.
                    Dictionary<string, object> result = await api.PollAsync(cursor, GetStatus(), stop.Token).ConfigureAwait(false);
                    // If the response lacks a cursor the previous value is kept.
                    cursor = JsonUtil.Long(result, "cursor", cursor);
                    ParseScene(JsonUtil.Dictionary(result, "scene"));
                    // Avatar sync runs after ParseScene so it uses the widget URL and avatar scene
                    // from this poll.
                    await SyncAvatarAsync().ConfigureAwait(false);
                    await HandleCommandsAsync(JsonUtil.Array(result, "commands")).ConfigureAwait(false);
                    lock (sync)
                    {
                        status.ServiceState = "connected";
                        status.ServiceMessage = "Подключён · ожидаем команды";
                        status.LastSyncAt = DateTime.Now.ToString("HH:mm:ss");
                    }
                    RaiseStatus();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (BridgeApiException ex)
                {
                    // A 401 means the server refused the device token; clearing and saving it
                    // sends the next pass into the unpaired branch until a new code is entered.
                    if (ex.StatusCode == 401)
                    {
                        config.DeviceToken = "";
                        ConfigStore.Save(config);
                        SetServiceStatus("error", "Подключение отозвано. Создайте новый код в Студии");
                    }
                    else
                    {
                        SetServiceStatus("error", ex.Message);
                    }
                    Log.Write("Связь с кабинетом: " + ex.Message);
                    // DelayAsync swallows cancellation, so after Dispose the while condition ends
                    // the loop instead of an exception.
                    await DelayAsync(4000).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    SetServiceStatus("error", "Нет связи с сайтом. Повторяем автоматически");
                    Log.Write("Цикл Bridge: " + ex.Message);
                    await DelayAsync(4000).ConfigureAwait(false);
                }
            }
        }

        private async Task EnsureObsConnectionAsync()
        {
            // While connected, each pass refreshes stream status; any failure drops the connection
            // so the next pass goes into the reconnect path.
            if (obs.IsConnected)
            {
                try { SetObsStatus(await obs.RefreshStreamStatusAsync(stop.Token).ConfigureAwait(false)); }
                catch (Exception ex)
                {
                    obs.Disconnect();
                    SetObsError("Связь с OBS потеряна: " + ex.Message);
                }
                return;
            }
            // Throttles reconnects: after a failed attempt the next one waits 10 seconds, set
            // before connecting so a thrown error keeps that delay.
            if (DateTime.UtcNow < nextObsAttempt) return;
            nextObsAttempt = DateTime.UtcNow.AddSeconds(10);
            try { await ConnectObsAsync().ConfigureAwait(false); }
            catch (Exception ex) { SetObsError("OBS не подключён: " + ex.Message); }
        }

        private void ParseScene(Dictionary<string, object> scene)
        {
            // An empty scene leaves the previous frames, revision and active activity untouched.
            if (scene.Count == 0) return;
            Avatar.UpdateScene(JsonUtil.Dictionary(scene, "avatar"));
            avatarWidgetUrl = JsonUtil.String(scene, "widgetUrl", "");
            string newActivityId = JsonUtil.String(scene, "activeActivityId", "");
            string newTitle = JsonUtil.String(scene, "activeActivityTitle", newActivityId);
            string newRevision = JsonUtil.String(scene, "revision", "");
            Dictionary<string, object> canvas = JsonUtil.Dictionary(scene, "canvas");
            // Canvas size defaults to 1920 by 1080 when the scene gives none, and is copied into
            // every frame.
            double canvasWidth = JsonUtil.Double(canvas, "width", 1920);
            double canvasHeight = JsonUtil.Double(canvas, "height", 1080);
            List<FrameDescriptor> frames = new List<FrameDescriptor>();
            // Compared after EnsureBinding so the config is saved only when new bindings were
            // added.
            int bindingsBefore = config.FrameBindings.Count;
            object[] activities = JsonUtil.Array(scene, "activities");
            if (activities.Length > 0)
            {
                foreach (object rawActivity in activities)
                {
                    Dictionary<string, object> activity = rawActivity as Dictionary<string, object>;
                    string actId = JsonUtil.String(activity, "id", "");
                    string actTitle = JsonUtil.String(activity, "title", actId);
                    // An activity is active if flagged so or if it is the scene's current
                    // activity.
                    bool actActive = JsonUtil.Bool(activity, "active", false) || actId == newActivityId;
                    AppendFrames(frames, JsonUtil.Array(activity, "frames"), actId, actTitle, actActive, canvasWidth, canvasHeight);
                }
            }
            else
            {
                // A scene without an activity list is treated as one activity holding top-level
                // frames, always active.
                AppendFrames(frames, JsonUtil.Array(scene, "frames"), newActivityId, newTitle, true, canvasWidth, canvasHeight);
            }

            foreach (FrameDescriptor frame in frames) config.EnsureBinding(frame);
            // The list is swapped whole under the lock; readers holding the old list keep a
            // consistent snapshot.
            lock (sync)
            {
                currentFrames = frames;
                activeActivityId = newActivityId;
            }
            if (config.FrameBindings.Count != bindingsBefore) ConfigStore.Save(config);
            // Listeners hear about frames only on the first scene or a revision change, and
            // receive their own copy.
            if (!hasSceneSnapshot || newRevision != lastSceneRevision)
            {
                hasSceneSnapshot = true;
                lastSceneRevision = newRevision;
                Action<List<FrameDescriptor>> changed = FramesChanged;
                if (changed != null) changed(new List<FrameDescriptor>(frames));
            }
            // Sync runs when auto sync is on, or when some committed camera placement matches an
            // enabled binding; in either case only a new or cleared revision triggers it.
            if ((config.AutoFrameSyncEnabled || config.CameraPlacements.Exists(delegate (CameraPlacement p) {
                return p.Committed && config.FrameBindings.Exists(delegate (FrameBinding b) {
                    return b.Enabled && b.ActivityId == p.ActivityId && b.FrameId == p.FrameId;
                });
            })) && newRevision != lastAutoRevision && !autoSyncInFlight)
            {
                autoSyncInFlight = true;
                // Captured before the background work so a settings change during the sync can be
                // detected afterwards.
                int settingsVersion = frameSettingsVersion;
                // Runs in the background so OBS work does not hold up the poll loop.
                Task.Run(async delegate ()
                {
                    try
                    {
                        List<FrameDescriptor> targets = frames.FindAll(delegate (FrameDescriptor frame) {
                            // Targets are frames of the active activity; with auto sync off only
                            // camera frames are moved.
                            return (frame.ActivityActive || frame.ActivityId == newActivityId) && (config.AutoFrameSyncEnabled || frame.Camera);
                        });
                        string message = await obs.ApplyFrameLayoutAsync(targets, config, stop.Token).ConfigureAwait(false);
                        // The revision is recorded only on success, so a failed sync is retried on
                        // the next poll with the same revision. Frame settings changed meanwhile are
                        // applied on the next poll too.
                        if (settingsVersion == frameSettingsVersion) lastAutoRevision = newRevision;
                        Notify(message, false);
                    }
                    catch (Exception ex)
                    {
                        // Failure leaves lastAutoRevision unchanged, so the next poll with this
                        // revision tries again.
                        Log.Write("Авто-синхронизация рамки: " + ex.Message);
                        Notify("Не удалось синхронизировать рамку: " + ex.Message, true);
                    }
                    finally
                    {
                        // Cleared in finally so one failed sync cannot block all later ones.
                        autoSyncInFlight = false;
                    }
                });
            }
        }

        private static void AppendFrames(List<FrameDescriptor> target, object[] frameObjects, string activityId, string activityTitle, bool activityActive, double canvasWidth, double canvasHeight)
        {
            // Every entry becomes a descriptor, with defaults filling any field the JSON omits.
            foreach (object raw in frameObjects)
            {
                Dictionary<string, object> item = raw as Dictionary<string, object>;
                Dictionary<string, object> layout = JsonUtil.Dictionary(item, "layout");
                Dictionary<string, object> camera = JsonUtil.Dictionary(item, "camera");
                // Inset is borderWidth plus 2 when the border is on: default border 4 gives 6,
                // borderWidth 3 gives 5, and "border": false gives 0.
                target.Add(new FrameDescriptor
                {
                    ActivityId = activityId,
                    ActivityTitle = activityTitle,
                    ActivityActive = activityActive,
                    Id = JsonUtil.String(item, "id", ""),
                    Title = JsonUtil.String(item, "title", "Рамка"),
                    VisibleInOverlay = JsonUtil.Bool(item, "enabled", false),
                    X = JsonUtil.Double(layout, "x", 0),
                    Y = JsonUtil.Double(layout, "y", 0),
                    Width = JsonUtil.Double(layout, "width", 0),
                    Height = JsonUtil.Double(layout, "height", 0),
                    CanvasWidth = canvasWidth,
                    CanvasHeight = canvasHeight,
                    Camera = camera.Count > 0,
                    Shape = JsonUtil.String(camera, "shape", "rounded"),
                    Fit = JsonUtil.String(camera, "fit", "contain"),
                    Radius = JsonUtil.Double(camera, "radius", 18),
                    Inset = JsonUtil.Bool(camera, "border", true) ? JsonUtil.Double(camera, "borderWidth", 4) + 2 : 0
                });
            }
        }

        private async Task HandleCommandsAsync(object[] commands)
        {
            foreach (object raw in commands)
            {
                Dictionary<string, object> command = raw as Dictionary<string, object>;
                string commandId = JsonUtil.String(command, "commandId", "");
                string actionId = JsonUtil.String(command, "actionId", "");
                // Commands with a missing, unparsable or past expiry are skipped without running
                // or acknowledging them.
                DateTime expires;
                if (!DateTime.TryParse(JsonUtil.String(command, "expiresAt", ""), out expires) || expires.ToUniversalTime() <= DateTime.UtcNow)
                    continue;

                CommandResult cached;
                // A redelivered command id gets its stored result sent again instead of running
                // the action twice.
                if (recentCommandResults.TryGetValue(commandId, out cached))
                {
                    try { await api.SendResultAsync(commandId, cached.Ok, cached.Message, stop.Token).ConfigureAwait(false); }
                    catch (Exception ex) { Log.Write("Не удалось повторно подтвердить команду " + commandId + ": " + ex.Message); }
                    continue;
                }

                bool ok;
                string message;
                try
                {
                    // A failing action does not stop the loop over commands; its exception message
                    // becomes the reported result.
                    message = await RunActionAsync(actionId).ConfigureAwait(false);
                    ok = true;
                }
                catch (Exception ex)
                {
                    ok = false;
                    message = ex.Message;
                    Log.Write("Команда «" + actionId + "»: " + ex.Message);
                }
                // The result is remembered before sending, so if the acknowledgement fails, a
                // redelivery reuses this outcome.
                RememberCommand(commandId, ok, message);
                try { await api.SendResultAsync(commandId, ok, message, stop.Token).ConfigureAwait(false); }
                catch (Exception ex) { Log.Write("Не удалось подтвердить команду " + commandId + ": " + ex.Message); }
                Notify(message, !ok);
            }
        }

        public async Task SyncAvatarAsync()
        {
            // Runs on every poll; ReportAvatarPlacement keeps repeated messages from being raised
            // each time.
            if (!obs.IsConnected)
            {
                ReportAvatarPlacement("Подключите OBS на вкладке «Состояние», затем примените макет.", true);
                return;
            }
            // With the avatar off but placements stored, the call below still runs with Enabled
            // false so OBS is updated for the existing placements.
            if (!Avatar.Enabled && config.AvatarPlacements.Count == 0)
            {
                ReportAvatarPlacement("Включите «Аватар · бета» в редакторе и нажмите «Применить в OBS».", false);
                return;
            }
            try
            {
                if (Avatar.Enabled)
                {
                    if (!Avatar.Installed)
                    {
                        ReportAvatarPlacement("Сначала установите модуль аватара.", false);
                        return;
                    }
                    // The host is prepared before OBS is pointed at Avatar.Url.
                    Avatar.EnsureHost();
                }
                string message = await obs.ApplyAvatarAsync(Avatar.Enabled, Avatar.Url, avatarWidgetUrl, config, stop.Token).ConfigureAwait(false);
                ReportAvatarPlacement(message, false);
            }
            catch (Exception ex) { ReportAvatarPlacement(ex.Message, true); }
        }

        private void ReportAvatarPlacement(string message, bool error)
        {
            // Dedup compares the message only, so the same text with a different error flag is
            // also suppressed.
            if (message == avatarMessage) return;
            avatarMessage = message;
            Action<string, bool> changed = AvatarPlacementChanged;
            if (changed != null) changed(message, error);
        }

        private void RememberCommand(string commandId, bool ok, string message)
        {
            // Assignment rather than Add, so a repeated id overwrites its entry instead of
            // throwing.
            recentCommandResults[commandId] = new CommandResult { Ok = ok, Message = message };
            recentCommandOrder.Enqueue(commandId);
            // Caps memory at 200 ids: the 201st command evicts the oldest id and its stored
            // result.
            while (recentCommandOrder.Count > 200)
            {
                string removed = recentCommandOrder.Dequeue();
                recentCommandResults.Remove(removed);
            }
        }

        private void SetServiceStatus(string state, string message)
        {
            lock (sync)
            {
                status.ServiceState = state;
                status.ServiceMessage = message;
            }
            // The event is raised after the lock is released, so handlers can call back into
            // GetStatus.
            RaiseStatus();
        }

        private void SetObsStatus(ObsStatus obsStatus)
        {
            lock (sync) { status.Obs = obsStatus; }
            RaiseStatus();
        }

        private void SetObsError(string message)
        {
            // Replaces the OBS status with a disconnected one carrying the error text.
            lock (sync) { status.Obs = new ObsStatus { State = "disconnected", Message = message }; }
            RaiseStatus();
        }

        private void RaiseStatus()
        {
            // The handler reference is copied first so a concurrent unsubscribe cannot null it
            // between the check and the call.
            Action<BridgeStatus> changed = StatusChanged;
            if (changed != null) changed(GetStatus());
        }

        private void Notify(string message, bool error)
        {
            Action<string, bool> notification = Notification;
            if (notification != null) notification(message, error);
        }

        private async Task DelayAsync(int milliseconds)
        {
            // Cancellation ends the delay early without throwing, leaving the loop condition to
            // notice the stop.
            try { await Task.Delay(milliseconds, stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        public void Dispose()
        {
            // Cancelling first ends in-flight calls so the loop can finish within the wait.
            stop.Cancel();
            // Waits up to 3 seconds; exceptions from the loop task are swallowed so disposal
            // always continues.
            try { if (loop != null) loop.Wait(3000); } catch { }
            api.Dispose();
            Avatar.Dispose();
            NowPlaying.Dispose();
            obs.Dispose();
            // Disposed last because every client above may still hold its token while shutting
            // down.
            stop.Dispose();
        }
    }
}
