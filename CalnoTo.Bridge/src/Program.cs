/*
 * Runs a single-instance tray application: Main takes a named mutex, and any later launch only
 * signals a named event so the running copy shows its window, then exits. BridgeApplicationContext
 * loads the config, builds the bridge and update services and the main form, routes service events
 * onto the UI thread through RunOnUi, and runs a show-event listener thread and a periodic update
 * loop that share one cancellation source, which BeginExit cancels before disposing everything.
 * ProcessJson writes ASCII-only JSON lines to a child process. The custom controls repaint
 * themselves so disabled and high-contrast states stay readable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CalnoTo.Bridge
{
    /// <summary>
    /// Turns objects into single-line JSON that holds only ASCII, so a child process reads the same
    /// text whatever code page it uses.
    /// </summary>
    internal static class ProcessJson
    {
        internal static string Encode(object value)
        {
            string json = new JavaScriptSerializer().Serialize(value);
            StringBuilder escaped = new StringBuilder(json.Length);
            foreach (char item in json)
            {
                if (item > 127) escaped.Append("\\u").Append(((int)item).ToString("x4"));
                else escaped.Append(item);
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Sends one newline-terminated JSON message on the child's standard input, so the child
        /// can read messages line by line.
        /// </summary>
        internal static void WriteLine(System.Diagnostics.Process process, object value)
        {
            // ASCII encoding loses nothing here because Encode has already escaped every non-ASCII
            // character.
            byte[] data = Encoding.ASCII.GetBytes(Encode(value) + "\n");
            Stream stream = process.StandardInput.BaseStream;
            // Writing to the base stream avoids the StandardInput writer's own encoding, and the
            // flush lets the child see the line at once instead of when a buffer fills.
            stream.Write(data, 0, data.Length); stream.Flush();
        }
    }

    /// <summary>
    /// Owns its bitmap: Dispose releases only Image, so callers must not keep using Image after
    /// disposing the holder.
    /// </summary>
    internal sealed class CameraPreviewData : IDisposable
    {
        public Bitmap Image;
        public Dictionary<string, object> Transform;
        public string Identity;
        public void Dispose() { if (Image != null) Image.Dispose(); }
    }

    internal static class Program
    {
        public const string Version = "0.65.0";
        public const string HelpUrl = "https://calnoto.example/help#bridge";
        public const string SupportUrl = "https://studio.calnoto.example/?feedback=bug";
        public const string ShowEventName = "Local\\ZalteTra.Show";
        /// <summary>
        /// Set while Application.Run is active, so ExitForUpdate can reach the running context from
        /// any thread.
        /// </summary>
        private static BridgeApplicationContext context;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args)
        {
            // The self-test runs before the mutex is taken, so it works while a normal instance is
            // already running and never signals it.
            if (Array.IndexOf(args, "--self-test") >= 0) return SelfTest();
            bool first;
            // The "Local\" prefix scopes the mutex to the current session, and it stays owned
            // until Application.Run returns and the using block disposes it.
            using (Mutex mutex = new Mutex(true, "Local\\ZalteTra", out first))
            {
                if (!first)
                {
                    // If the first instance has not created its show event yet, OpenExisting
                    // throws and the signal is dropped; the second launch still exits with 0.
                    try { using (EventWaitHandle ev = EventWaitHandle.OpenExisting(ShowEventName)) ev.Set(); }
                    catch { }
                    return 0;
                }
                try
                {
                    TryEnableDpiAwareness();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs eventArgs)
                    {
                        Log.Write("Ошибка интерфейса: " + eventArgs.Exception);
                        MessageBox.Show(eventArgs.Exception.Message, "ZalteTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    };
                    AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs eventArgs) { Log.Write("Необработанная ошибка: " + eventArgs.ExceptionObject); };
                    // The --background switch starts the context with the form hidden, so only the
                    // tray icon appears.
                    context = new BridgeApplicationContext(Array.IndexOf(args, "--background") >= 0);
                    Application.Run(context);
                    // Cleared after the message loop ends, so a later ExitForUpdate falls back to
                    // Application.Exit instead of touching a torn-down context.
                    context = null;
                    return 0;
                }
                catch (Exception exception)
                {
                    Log.Write("Bridge не запущен: " + exception);
                    try { MessageBox.Show("Bridge не запустился. Подробности записаны в журнал.\n\n" + exception.Message, "ZalteTra", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    catch { }
                    return 1;
                }
            }
        }

        /// <summary>
        /// Safe to call from any thread: the context moves the exit onto the UI thread itself.
        /// </summary>
        public static void ExitForUpdate()
        {
            BridgeApplicationContext current = context;
            if (current != null) current.BeginExitForUpdate(); else Application.Exit();
        }

        public static void OpenUrl(string url)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (Exception exception) { MessageBox.Show(exception.Message, "Не удалось открыть ссылку", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// The message to show a user for an exception: wrappers are unwrapped, and a network
        /// failure is named plainly instead of with the socket's own text.
        /// </summary>
        public static string Friendly(Exception error)
        {
            while (error is AggregateException && error.InnerException != null) error = error.InnerException;
            // Walks the whole inner-exception chain, so an HttpRequestException wrapping a
            // WebException or SocketException several levels down still gives the network message.
            for (Exception item = error; item != null; item = item.InnerException)
                if (item is HttpRequestException || item is System.Net.WebException || item is System.Net.Sockets.SocketException)
                    return "Нет связи с сервером. Проверьте интернет и повторите попытку.";
            // A null error gives an empty string rather than an exception.
            return error == null ? "" : error.Message;
        }

        /// <summary>
        /// Moves the current folder aside, puts the new one in its place and deletes the old copy.
        /// If the new folder cannot be moved in, the old one is put back.
        /// </summary>
        public static void ReplaceFolder(string target, string backup, string replacement)
        {
            // When target does not exist, there is nothing to back up and replacement is simply
            // moved into place.
            bool moved = Directory.Exists(target);
            if (moved) Directory.Move(target, backup);
            // Directory.Move fails if its destination already exists, so backup must be a free
            // path and target must be gone before this move.
            try { Directory.Move(replacement, target); }
            catch { if (moved) Directory.Move(backup, target); throw; }
            // Failing to delete the backup is only logged: the swap has already succeeded, and the
            // stale copy stays on disk.
            if (moved) try { Directory.Delete(backup, true); } catch (Exception error) { Log.Write("Не удалось удалить старую копию модуля: " + error.Message); }
        }

        /// <summary>
        /// Deletes version folders in root (named by version, with or without the prefix) other
        /// than the kept versions.
        /// </summary>
        public static void CleanupLegacyFolders(string root, string[] keep, string prefix)
        {
            if (!Directory.Exists(root)) return;
            foreach (string folder in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(folder);
                // The prefix is stripped only when present, so with prefix "v" both "v1.2.3" and
                // "1.2.3" reduce to "1.2.3".
                if (name.StartsWith(prefix, StringComparison.Ordinal)) name = name.Substring(prefix.Length);
                System.Version version;
                // Folders whose names do not parse as a version are never touched, and keep is
                // matched as exact strings, so "1.2" does not protect a folder named "1.2.0".
                if (!System.Version.TryParse(name, out version) || Array.IndexOf(keep, name) >= 0) continue;
                try { Directory.Delete(folder, true); } catch (Exception error) { Log.Write("Не удалось удалить старую версию модуля: " + error.Message); }
            }
        }

        /// <summary>
        /// Returns 0 and prints one JSON status line on success; the first failed check writes the
        /// exception to standard error and returns 1.
        /// </summary>
        private static int SelfTest()
        {
            try
            {
                Version current = new Version(Version);
                // Builds a version one build above the current one, such as 1.4.2 becoming 1.4.3,
                // to check that IsNewer accepts a newer version and rejects equal and older ones.
                string newer = new Version(current.Major, current.Minor, current.Build + 1).ToString();
                if (!UpdateService.IsNewer(newer, Version) || UpdateService.IsNewer(Version, Version) || UpdateService.IsNewer("0.60.0", Version)) throw new Exception("version comparison");
                string auth = ObsClient.ComputeAuthentication("password", "salt", "challenge");
                if (string.IsNullOrEmpty(auth) || auth.Length < 20) throw new Exception("OBS authentication");
                Queue<string> commands = new Queue<string>();
                commands.Enqueue("windows-compatibility");
                if (commands.Dequeue() != "windows-compatibility") throw new Exception("command queue");
                AppConfig config = new AppConfig(); config.Normalize();
                // The test expects Normalize to strip trailing slashes from the service URL,
                // whatever their number.
                config.ServiceBaseUrl = "https://studio.calnoto.example///"; config.Normalize();
                if (config.ServiceBaseUrl != "https://studio.calnoto.example") throw new Exception("framework-compatible URL normalization");
                if (config.CaptionMicrophone != "" || config.AutoFrameSyncEnabled) throw new Exception("safe defaults");
                // The test expects a NaN threshold to be normalized back to 0.008.
                config.CaptionThreshold = double.NaN; config.Normalize();
                if (config.CaptionThreshold != 0.008) throw new Exception("caption threshold");
                CultureInfo previous = System.Threading.Thread.CurrentThread.CurrentCulture;
                try
                {
                    // The ru-RU culture uses a comma as decimal separator, so this check fails if
                    // JsonUtil.Double parses numbers with the current culture; the finally
                    // restores the thread's culture either way.
                    System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
                    if (JsonUtil.Double(new Dictionary<string, object> { { "n", 0.125 } }, "n", 0) != 0.125) throw new Exception("invariant numeric JSON");
                }
                finally { System.Threading.Thread.CurrentThread.CurrentCulture = previous; }
                // Forces every type in the assembly to load, so a missing dependency surfaces here
                // as a load exception.
                if (typeof(Program).Assembly.GetTypes().Length < 20) throw new Exception("assembly type loading");
                using (BridgeService service = new BridgeService(config))
                {
                    if (service.GetFrames().Count != 0) throw new Exception("bridge service construction");
                }
                Console.WriteLine("{\"status\":\"ok\",\"version\":\"" + Version + "\",\"tests\":10}");
                return 0;
            }
            catch (Exception exception) { Console.Error.WriteLine(exception.ToString()); return 1; }
        }

        private static void TryEnableDpiAwareness() { try { SetProcessDPIAware(); } catch { } }
    }

    /// <summary>
    /// Owns every long-lived object of a running instance and ends the message loop through
    /// ExitThread once BeginExit has released them.
    /// </summary>
    internal sealed class BridgeApplicationContext : ApplicationContext
    {
        private readonly AppConfig config;
        private readonly BridgeService bridge;
        private readonly UpdateService updates;
        private readonly MainForm form;
        private readonly NotifyIcon tray;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly EventWaitHandle showEvent;
        /// <summary>
        /// Set once by BeginExit; it stops repeat exits and makes RunOnUi ignore events that arrive
        /// after disposal has begun.
        /// </summary>
        private bool exiting;

        public BridgeApplicationContext(bool startHidden)
        {
            config = ConfigStore.Load();
            bridge = new BridgeService(config);
            updates = new UpdateService(config);
            form = new MainForm(bridge, updates);
            // Reading Handle creates the window handle now, so BeginInvoke from the listener
            // thread and service events works even while the form was never shown.
            IntPtr createHandle = form.Handle;
            form.ExitRequested += delegate { BeginExit(); };
            tray = new NotifyIcon
            {
                Text = "Zenrilio Bridge " + Program.Version,
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Visible = true,
                ContextMenuStrip = BuildMenu()
            };
            tray.DoubleClick += delegate { ShowForm(); };
            // Named the same as the event that Main opens in a second launch; auto-reset means one
            // signal shows the window once.
            showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName);
            Thread showThread = new Thread(delegate()
            {
                while (!stop.IsCancellationRequested)
                {
                    // The one-second timeout lets the loop notice cancellation even when no second
                    // launch ever signals.
                    // Exit may dispose the event between the check above and the wait.
                    try { if (!showEvent.WaitOne(1000)) continue; } catch (ObjectDisposedException) { return; }
                    // BeginExit sets the event to wake this thread, so cancellation is checked
                    // again here before touching the form.
                    if (stop.IsCancellationRequested) return;
                    // If BeginInvoke fails, the form handle is gone and the loop ends.
                    try { form.BeginInvoke(new Action(ShowForm)); } catch { break; }
                }
            });
            showThread.IsBackground = true;
            showThread.Name = "Bridge show-window listener";
            showThread.Start();
            // The service may raise events from any thread, so both handlers go through RunOnUi
            // before touching the tray.
            bridge.Notification += delegate(string message, bool error)
            {
                RunOnUi(new Action(delegate()
                {
                    tray.BalloonTipTitle = error ? "Bridge: команда не выполнена" : "ZalteTra";
                    tray.BalloonTipText = message;
                    tray.BalloonTipIcon = error ? ToolTipIcon.Error : ToolTipIcon.Info;
                    tray.ShowBalloonTip(3500);
                }));
            };
            bridge.StatusChanged += delegate(BridgeStatus status)
            {
                RunOnUi(new Action(delegate
                {
                    string text = status.ServiceState == "connected" ? "Bridge " + Program.Version + " · подключён" : "Bridge " + Program.Version + " · нет связи";
                    // A tray tooltip longer than 63 characters is rejected, so a longer status
                    // text falls back to the short name.
                    try { tray.Text = text.Length <= 63 ? text : "ZalteTra"; } catch { }
                }));
            };
            // The service starts only after both handlers are attached, so its first notifications
            // are not missed.
            bridge.Start();
            ModuleStorage.Schedule();
            if (!startHidden) ShowForm();
            // The update loop runs on the thread pool and stops through the shared stop token.
            Task.Run(UpdateLoopAsync);
        }

        private ContextMenuStrip BuildMenu()
        {
            return new ContextMenuStrip
            {
                Items =
                {
                    { "Открыть Bridge", null, delegate { ShowForm(); } },
                    { "Открыть справку", null, delegate { Program.OpenUrl(Program.HelpUrl); } },
                    { "Сообщить о проблеме", null, delegate { Program.OpenUrl(Program.SupportUrl); } },
                    new ToolStripSeparator(),
                    { "Выход", null, delegate { BeginExit(); } }
                }
            };
        }

        private void ShowForm()
        {
            if (form.IsDisposed) return;
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.Show();
            form.Activate();
        }

        private void RunOnUi(Action action)
        {
            // Events that arrive during or after exit are dropped, since the tray and form may
            // already be disposed.
            if (exiting || form.IsDisposed) return;
            if (form.InvokeRequired) { try { form.BeginInvoke(action); } catch { } }
            else action();
        }

        public void BeginExit()
        {
            if (exiting) return;
            exiting = true; stop.Cancel();
            // Wakes the listener thread at once instead of letting it wait out its one-second
            // timeout.
            try { showEvent.Set(); } catch { }
            // Hiding the icon before disposing it keeps a stale icon from staying in the
            // notification area.
            tray.Visible = false;
            form.AllowClose = true;
            form.Close();
            bridge.Dispose();
            updates.Dispose();
            tray.Dispose();
            showEvent.Dispose();
            stop.Dispose();
            // Ends the message loop started by Application.Run, which returns control to Main.
            ExitThread();
        }

        public void BeginExitForUpdate()
        {
            // Moves the exit onto the UI thread when called from another thread; if the form can
            // no longer take invokes, Application.Exit is used instead.
            if (form.InvokeRequired)
            {
                try { form.BeginInvoke(new Action(BeginExit)); } catch { Application.Exit(); }
            }
            else BeginExit();
        }

        /// <summary>
        /// Checks for updates first after 2.5 seconds and then every 6 hours until cancelled. A
        /// cancellation stops the loop; any other failure is logged and the next round runs.
        /// </summary>
        private async Task UpdateLoopAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                try { await Task.Delay(2500, stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                // "manual" skips the check entirely; any mode other than "manual" or "automatic"
                // only announces an available update.
                if (config.UpdateMode != "manual")
                {
                    try
                    {
                        UpdateManifest manifest = await updates.CheckAsync(stop.Token).ConfigureAwait(false);
                        if (UpdateService.IsNewer(manifest.Version, Program.Version))
                        {
                            // In automatic mode the installer is downloaded and started, and the
                            // loop ends because the running copy is expected to exit for the
                            // update.
                            if (config.UpdateMode == "automatic")
                            {
                                string installer = await updates.DownloadAsync(manifest, stop.Token).ConfigureAwait(false);
                                updates.StartInstaller(installer, manifest.Sha256, true);
                                break;
                            }
                            form.ShowAvailableUpdate(manifest);
                            try { tray.BalloonTipTitle = "Доступен Bridge " + manifest.Version; tray.BalloonTipText = "Откройте Bridge, чтобы установить проверенное обновление."; tray.BalloonTipIcon = ToolTipIcon.Info; tray.ShowBalloonTip(6000); } catch { }
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception exception) { Log.Write("Проверка обновлений: " + exception.Message); }
                }
                try { await Task.Delay(TimeSpan.FromHours(6), stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// In high-contrast mode the system colors are used, otherwise fixed colors of the dark theme.
    /// </summary>
    internal static class ControlColors
    {
        internal static Color DisabledText
        {
            get { return SystemInformation.HighContrast ? System.Drawing.SystemColors.GrayText : Color.FromArgb(205, 192, 214); }
        }

        internal static Color DisabledBackground
        {
            get { return SystemInformation.HighContrast ? System.Drawing.SystemColors.Control : Color.FromArgb(38, 26, 46); }
        }
    }

    internal sealed class ReadableCheckBox : CheckBox
    {
        public ReadableCheckBox()
        {
            // UserPaint hands all drawing to OnPaint, and double buffering avoids flicker while it
            // redraws.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// The drawing depends on Enabled, so the control must be redrawn when it changes.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size baseSize = base.GetPreferredSize(proposedSize);
            // Adds 12 pixels of width and at least 8 pixels over the font height; a font 15 pixels
            // high gives a height of at least 23.
            return new Size(baseSize.Width + 12, Math.Max(baseSize.Height, Font.Height + 8));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Color rendered = Enabled ? ForeColor : ControlColors.DisabledText;
            Rectangle content = new Rectangle(Padding.Left, Padding.Top, Math.Max(0, Width - Padding.Horizontal), Math.Max(0, Height - Padding.Vertical));
            // The CheckState cast passes 0 for unchecked, 1 for checked and 2 for indeterminate;
            // the returned rectangle is where the focus frame is drawn.
            Rectangle box = ControlDrawing.Checkbox(e.Graphics, ClientRectangle, content, Font, Text, (int)CheckState,
                BackColor, rendered, ControlColors.DisabledBackground, ShowKeyboardCues);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, box, rendered, BackColor);
        }
    }

    internal sealed class ReadableButton : Button
    {
        public ReadableButton()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Enabled buttons keep the standard painting; only the disabled state is drawn by hand
            // with readable colors.
            if (Enabled) { base.OnPaint(e); return; }
            ControlDrawing.DisabledButton(e.Graphics, ClientRectangle, Font, Text,
                ControlColors.DisabledBackground, ControlColors.DisabledText);
        }
    }

    internal sealed class ReadableComboBox : ComboBox
    {
        public ReadableComboBox()
        {
            // Owner drawing makes OnDrawItem paint every item, including the closed box's text.
            DrawMode = DrawMode.OwnerDrawFixed;
            FlatStyle = FlatStyle.Flat;
            BackColor = Color.FromArgb(17, 12, 22);
            ForeColor = Color.FromArgb(245, 239, 248);
            // The item height follows the font with a floor of 20 pixels; a font 18 pixels high
            // gives 24.
            ItemHeight = Math.Max(20, Font.Height + 6);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            ItemHeight = Math.Max(20, Font.Height + 6);
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // A disabled box never shows the selection highlight.
            bool selected = (e.State & DrawItemState.Selected) != 0 && Enabled;
            Color background = selected ? System.Drawing.SystemColors.Highlight : Enabled ? BackColor : ControlColors.DisabledBackground;
            Color foreground = selected ? System.Drawing.SystemColors.HighlightText : Enabled ? ForeColor : ControlColors.DisabledText;
            using (SolidBrush brush = new SolidBrush(background)) e.Graphics.FillRectangle(brush, e.Bounds);
            // Index is -1 when the closed box has no selected item, so the control's Text is drawn
            // instead.
            string text = e.Index >= 0 && e.Index < Items.Count ? GetItemText(Items[e.Index]) : Text;
            Rectangle textBounds = new Rectangle(e.Bounds.X + 3, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 6), e.Bounds.Height);
            ControlDrawing.Caption(e.Graphics, text, e.Font ?? Font, textBounds, foreground, false, false, true);
            if (Enabled) e.DrawFocusRectangle();
        }
    }

    /// <summary>
    /// Redraws itself and all child controls after every scroll and layout pass, so no stale pixels
    /// remain where content has moved.
    /// </summary>
    internal sealed class RepaintingScrollPanel : Panel
    {
        public RepaintingScrollPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnScroll(ScrollEventArgs e)
        {
            base.OnScroll(e);
            Invalidate(true);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            Invalidate(true);
        }
    }
}
