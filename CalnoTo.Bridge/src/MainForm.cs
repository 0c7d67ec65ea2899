/*
 * Main window of a tray application. It builds six pages (status, frames, settings, captions,
 * avatar, music) under a header, an update strip and a row of navigation buttons. The constructor
 * subscribes to events from BridgeService, its avatar service, CaptionService and UpdateService,
 * and sends each handler through SafeUi so the controls are only touched on the UI thread. Almost
 * every control writes its value straight into the AppConfig taken from bridge.Config and saves it
 * at once with ConfigStore.Save. Frame cards are rebuilt from the received frames and the OBS
 * scene inventory, and the rebuildingFrames flag stops their handlers from saving changes made by
 * code. Closing the window hides it unless AllowClose is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalnoTo.Bridge
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lives as long as the form. Its token goes to the long async calls (avatar check, camera
        /// listing, caption and translation installs, update check and download), and OnFormClosing
        /// cancels and disposes it only on a real exit, so those calls can end with the window.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly BridgeService bridge;
        private readonly UpdateService updates;
        /// <summary>
        /// Taken from bridge.Config once, in the constructor. Every page writes user choices into
        /// this object and then calls ConfigStore.Save.
        /// </summary>
        private readonly AppConfig config;
        /// <summary>
        /// Palette shared by every page. Status labels switch between red for errors and muted for
        /// normal messages. Orange marks pending or warning states and green marks ready states.
        /// </summary>
        private readonly Color background = Color.FromArgb(13, 9, 17);
        private readonly Color panel = Color.FromArgb(25, 18, 31);
        private readonly Color field = Color.FromArgb(17, 12, 22);
        private readonly Color panelStrong = Color.FromArgb(38, 26, 46);
        private readonly Color border = Color.FromArgb(66, 48, 77);
        private readonly Color text = Color.FromArgb(245, 239, 248);
        private readonly Color muted = Color.FromArgb(168, 149, 178);
        private readonly Color orange = Color.FromArgb(255, 122, 26);
        private readonly Color green = Color.FromArgb(75, 220, 144);
        private readonly Color red = Color.FromArgb(242, 93, 113);
        /// <summary>
        /// Keyed by the same strings as navigation ("status", "frames", "captions", "avatar",
        /// "music", "settings"). ShowPage uses these keys to pick the visible page and the
        /// highlighted button.
        /// </summary>
        private readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>();
        private readonly Dictionary<string, Button> navigation = new Dictionary<string, Button>();
        /// <summary>
        /// Filled once in BuildAvatarPage with the voice-mode rows (microphone heading, microphone
        /// list, refresh button, level bar, sensitivity). RefreshAvatarControls hides them all in
        /// camera mode.
        /// </summary>
        private readonly List<Control> avatarVoiceControls = new List<Control>();
        /// <summary>
        /// Status labels under the two install buttons, set by AvatarInstallGroup. They are null
        /// until the avatar page is built.
        /// </summary>
        private Label avatarModuleStatus;
        private Label avatarTrackingModuleStatus;
        /// <summary>
        /// Non-null only while an install started by InstallAvatarModuleAsync is running.
        /// RefreshAvatarModuleButtons and RefreshAvatarControls read its cancellation flag to show
        /// the cancelling state.
        /// </summary>
        private CancellationTokenSource avatarInstallCancellation;
        /// <summary>
        /// 0 when no install runs, 1 while the avatar module installs, 2 while the tracking module
        /// installs. SetAvatarStatus also uses it to choose which install label mirrors status
        /// messages.
        /// </summary>
        private int avatarInstallTarget;
        private Button avatarInstall;
        private Button avatarStart;
        private Button avatarStop;
        private Button avatarCheck;
        private Button avatarPreview;
        private Button avatarRefresh;
        private Button avatarApply;
        private ComboBox avatarModel;
        private ComboBox avatarMicrophone;
        private ComboBox avatarSensitivity;
        private ComboBox avatarScene;
        private Label avatarStatus;
        private Label avatarPlacementStatus;
        /// <summary>
        /// Last snapshot string applied by RefreshAvatarControls. An identical new snapshot makes
        /// the refresh return without touching any control.
        /// </summary>
        private string avatarControlState;
        private ProgressBar avatarLevel;
        private PictureBox avatarPicture;
        private ComboBox avatarMode;
        private ComboBox avatarCamera;
        private Button avatarTrackingInstall;
        private Button avatarCameraRefresh;
        private Button avatarCameraCheck;
        private Button avatarCameraDiagnostic;
        private CheckBox avatarHands;
        private CheckBox avatarBody;
        private TableLayoutPanel avatarCameraPanel;
        private readonly CaptionService captions;
        private Label captionsStatus;
        private ComboBox captionMicrophone;
        private ComboBox captionSensitivity;
        private ProgressBar captionLevel;
        private Button captionInstall;
        private Button captionStart;
        private Button captionStop;
        private Button captionRefresh;
        private Button captionCheck;
        private CheckBox translationEnabled;
        private ComboBox translationDevice;
        private Button translationInstall;
        private Button translationGpuInstall;
        private Button translationRepair;
        private Button translationCopyError;
        private Button translationCheck;
        private TableLayoutPanel captionLayout;
        private Label translationStatus;
        private Label translationDeviceHint;
        private Panel contentHost;
        private RowStyle pairingRow;
        private Label overallState;
        private Label overallMessage;
        private Label serviceState;
        private Label serviceMessage;
        private Label obsState;
        private Label obsMessage;
        private Label sourceState;
        private Label sourceMessage;
        private Panel pairingPanel;
        private TextBox pairingCode;
        private Button pairButton;
        private TextBox obsUrl;
        private TextBox obsPassword;
        private Button connectObs;
        private Label obsConnectionState;
        private Label obsConnectionHint;
        private Label settingsObsState;
        private CheckBox autoFrames;
        private Label frameHint;
        private Label frameSummary;
        private ComboBox frameActivityFilter;
        private FlowLayoutPanel frameCards;
        /// <summary>
        /// Starts empty and is replaced as a whole by RefreshInventoryAsync. Scene and source
        /// combos on the frame cards are filled from it, so cards built before the first load offer
        /// only the blank entry and saved names.
        /// </summary>
        private ObsSceneInventory inventory = new ObsSceneInventory();
        /// <summary>
        /// Replaced by OnFramesChanged whenever the bridge reports a new frame list.
        /// RefreshFrameCards filters and groups it into cards.
        /// </summary>
        private List<FrameDescriptor> frames = new List<FrameDescriptor>();
        private Label updateBanner;
        private Button installUpdate;
        private UpdateManifest availableUpdate;
        private ComboBox updateMode;
        private CheckBox autostart;
        /// <summary>
        /// While true, the frame-card scene, source and allow handlers and the activity filter
        /// handler return at once. Programmatic selection changes therefore neither overwrite
        /// bindings nor trigger a nested rebuild.
        /// </summary>
        private bool rebuildingFrames;
        /// <summary>
        /// Set by StartInventoryRefresh while an automatic inventory load runs, so repeated
        /// RefreshStatus calls do not start overlapping loads.
        /// </summary>
        private bool inventoryLoading;
        private readonly List<FrameCardContext> frameContexts = new List<FrameCardContext>();
        /// <summary>
        /// Per-card bundle of the frame, its binding and the card's controls. Handlers,
        /// LayoutFrameCard, SaveBinding and UpdateFrameCard work through it. Instances live in
        /// frameContexts and are discarded whenever RefreshFrameCards rebuilds the cards.
        /// </summary>
        private sealed class FrameCardContext
        {
            public FrameDescriptor Frame;
            public FrameBinding Binding;
            public Panel Card;
            public ComboBox Scene;
            public ComboBox Source;
            public CheckBox Allow;
            public Button Apply;
            public Label State;
            public Label FrameState;
            public Label SceneLabel;
            public Label SourceLabel;
            public Label Target;
        }

        /// <summary>
        /// When false, OnFormClosing cancels the close and only hides the window to the tray. The
        /// owner must set it to true before closing for real, so that captions and the lifetime
        /// token are released.
        /// </summary>
        public bool AllowClose { get; set; }
        /// <summary>
        /// Raised by the exit button on the settings page. The form itself does not close or stop
        /// anything here; the subscriber decides how to exit.
        /// </summary>
        public event Action ExitRequested;

        /// <summary>
        /// The whole control tree is built by BuildRoot before any service event is subscribed. The
        /// handlers write into labels, bars and buttons created there, so an early event cannot
        /// reach a null field.
        /// </summary>
        public MainForm(BridgeService bridge, UpdateService updates)
        {
            this.bridge = bridge;
            this.updates = updates;
            // The caption service is created here from the same config, so caption and translation
            // settings made on the captions page are read from that object.
            config = bridge.Config;
            captions = new CaptionService(config);
            Text = "ZalteTra";
            // The window icon is the one associated with the running executable, so it needs no
            // separate icon file.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Width = 1060;
            Height = 790;
            MinimumSize = new Size(900, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = background;
            ForeColor = text;
            Font = new Font("Segoe UI", 9F);
            // DPI scaling enlarges the fixed pixel sizes used throughout the pages on high-DPI
            // screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            Controls.Add(BuildRoot());
            bridge.Avatar.Changed += (message, error) => SafeUi(() => { SetAvatarStatus(message, error); });
            // The level is clamped to 0..100 because ProgressBar.Value throws outside
            // Minimum..Maximum. For example, 130 shows as 100 and -5 as 0.
            bridge.Avatar.Level += value => SafeUi(() => { avatarLevel.Value = Math.Max(0, Math.Min(100, value)); });
            // A change in avatar state recomputes the buttons. RefreshAvatarControls skips the
            // work when nothing it tracks has changed.
            bridge.Avatar.ControlsChanged += () => SafeUi(RefreshAvatarControls);
            // Placement results from the bridge go to the label under the placement buttons, in
            // red only when the message is an error.
            bridge.AvatarPlacementChanged += (message, error) => SafeUi(() => { avatarPlacementStatus.Text = message; avatarPlacementStatus.ForeColor = error ? red : muted; });
            captions.Changed += (message, error) => SafeUi(() => { captionsStatus.Text = message; captionsStatus.ForeColor = error ? red : muted; });
            captions.Level += value => SafeUi(() => { captionLevel.Value = Math.Max(0, Math.Min(100, value)); });
            captions.RunningChanged += () => SafeUi(RefreshCaptionControls);
            // The translation label is checked for null before use. After the status text the
            // caption buttons are recomputed too, because translation installing or checking
            // disables caption install, start and check.
            captions.Translation.Changed += (message, error) => SafeUi(() => { if (translationStatus != null) { translationStatus.Text = message; translationStatus.ForeColor = error ? red : muted; } RefreshCaptionControls(); });
            bridge.StatusChanged += OnStatusChanged;
            bridge.FramesChanged += OnFramesChanged;
            // Download progress replaces the text of the install button in the update strip. The
            // number is shown as received, followed by a percent sign.
            updates.ProgressChanged += value => SafeUi(() => installUpdate.Text = "Загрузка " + value + "%");
            // Closing is routed through OnFormClosing, which decides between hiding to the tray
            // and a real shutdown.
            FormClosing += OnFormClosing;
            // The first status and frame refresh waits until the window is shown, so the layout
            // has real sizes and a handle exists. An installed caption module gets its microphone
            // list then too.
            Shown += async (sender, args) =>
            {
                RefreshStatus(bridge.GetStatus());
                RefreshFrameCards();
                if (captions.Installed) await LoadCaptionMicrophonesAsync();
            };
        }

        /// <summary>
        /// Stacks an install button above a fixed 52-pixel status label in one column. The label is
        /// stored in avatarTrackingModuleStatus when tracking is true, otherwise in
        /// avatarModuleStatus, so SetAvatarStatus and RefreshAvatarModuleButtons can write to it
        /// later.
        /// </summary>
        private Control AvatarInstallGroup(Button button, bool tracking)
        {
            var group = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = 700, BackColor = background };
            group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            button.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            button.Margin = new Padding(0, 0, 0, 4);
            var state = new Label { AutoSize = false, Height = 52, Dock = DockStyle.Fill, ForeColor = muted, Margin = new Padding(0), TextAlign = ContentAlignment.TopLeft };
            group.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            group.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            group.Controls.Add(button, 0, 0);
            group.Controls.Add(state, 0, 1);
            if (tracking) avatarTrackingModuleStatus = state; else avatarModuleStatus = state;
            return group;
        }

        /// <summary>
        /// Every avatar message goes to the main avatar status label. While an install runs, the
        /// message is also copied to the label under the button of the module being installed; with
        /// avatarInstallTarget at 0 only the main label changes.
        /// </summary>
        private void SetAvatarStatus(string message, bool error)
        {
            if (avatarStatus != null) { avatarStatus.Text = message; avatarStatus.ForeColor = error ? red : muted; }
            var target = avatarInstallTarget == 1 ? avatarModuleStatus : avatarInstallTarget == 2 ? avatarTrackingModuleStatus : null;
            if (target != null) { target.Text = message; target.ForeColor = error ? red : muted; }
        }

        /// <summary>
        /// Each install button acts as a toggle. If any avatar install is already running, the
        /// click only requests cancellation and updates the buttons, and the running call finishes
        /// the cleanup in its own finally block. Example: clicking the avatar install button sets
        /// the target to 1, the button turns into a cancel button and the tracking button is
        /// disabled; clicking it again cancels, shows the cancelling text and disables it until the
        /// install returns.
        /// </summary>
        private async Task InstallAvatarModuleAsync(bool tracking)
        {
            if (avatarInstallTarget != 0)
            {
                if (avatarInstallCancellation != null) avatarInstallCancellation.Cancel();
                RefreshAvatarModuleButtons();
                return;
            }
            // The target is set before the token source is created and before the buttons refresh,
            // so RefreshAvatarModuleButtons already sees which module is installing.
            avatarInstallTarget = tracking ? 2 : 1;
            avatarInstallCancellation = new CancellationTokenSource();
            RefreshAvatarModuleButtons();
            try
            {
                // The token comes from this install's own source, not from lifetime, so cancelling
                // an install does not affect other work.
                await bridge.Avatar.InstallAsync(avatarInstallCancellation.Token, tracking);
                // The label then shows the installed version, as after a restart.
                (tracking ? avatarTrackingModuleStatus : avatarModuleStatus).Text = "";
            }
            catch (OperationCanceledException) { SetAvatarStatus("Установка отменена. Уже скачанная версия у вас сохранилась.", false); }
            catch (Exception error)
            {
                // Failures are logged with the exception type and message, shown in red in the
                // status labels, and also shown in a modal dialog that points the user to the log.
                Log.Write("Установка аватара: " + error.GetType().Name + ": " + error.Message);
                SetAvatarStatus("Не удалось установить модуль. " + error.Message, true);
                System.Windows.Forms.MessageBox.Show("Модуль не установлен. Проверьте интернет и антивирус, затем попробуйте ещё раз.\n\nПодробности записаны в журнал Bridge.", "Аватар не установлен", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
            finally
            {
                // Runs after success, cancellation and failure alike. It clears the token source
                // and the target so the next click starts a new install instead of cancelling.
                avatarInstallCancellation.Dispose(); avatarInstallCancellation = null; avatarInstallTarget = 0;
                // The final refresh of buttons, controls and preview picture is queued on the UI
                // thread. It is skipped if the window has no handle yet or is already disposed.
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { RefreshAvatarModuleButtons(); RefreshAvatarControls(); UpdateAvatarPicture(); }));
            }
        }

        /// <summary>
        /// Enabling rule: the button of the module being installed stays enabled as a cancel button
        /// until cancellation is requested. The other button is disabled while any install runs or
        /// the avatar service is busy. Text rule: a module that is installed offers reinstall, one
        /// with a non-empty older InstalledVersion offers an update, otherwise install.
        /// </summary>
        private void RefreshAvatarModuleButtons()
        {
            var service = bridge.Avatar;
            bool cancelling = avatarInstallCancellation != null && avatarInstallCancellation.IsCancellationRequested;
            bool avatarInstalling = avatarInstallTarget == 1;
            bool trackingInstalling = avatarInstallTarget == 2;
            avatarInstall.Enabled = avatarInstalling ? !cancelling : !service.Busy && avatarInstallTarget == 0;
            avatarTrackingInstall.Enabled = trackingInstalling ? !cancelling : !service.Busy && avatarInstallTarget == 0;
            avatarInstall.Text = avatarInstalling ? (cancelling ? "Отменяем…" : "Отменить установку") : service.Installed ? "Переустановить модуль" : service.InstalledVersion.Length > 0 ? "Обновить аватаров" : "Установить аватаров";
            avatarTrackingInstall.Text = trackingInstalling ? (cancelling ? "Отменяем…" : "Отменить установку") : service.Tracking.Installed ? "Переустановить захват движений" : service.Tracking.InstalledVersion.Length > 0 ? "Обновить захват движений" : "Установить захват движений";
            // The install labels are filled only when empty, so a message written by
            // SetAvatarStatus during an install stays visible. A successful install clears the
            // label first, which lets this default text (installed, older version found, or not
            // installed) come back.
            if (avatarModuleStatus.Text.Length == 0) avatarModuleStatus.Text = service.Installed ? "Установлены аватары " + Program.Version : (service.InstalledVersion.Length > 0 ? "Найдена версия " + service.InstalledVersion + ". Обновите аватаров до " + Program.Version : "Установите персонажей, чтобы включить аватара");
            if (avatarTrackingModuleStatus.Text.Length == 0) avatarTrackingModuleStatus.Text = service.Tracking.Installed ? "Установлен захват движений 0.64.1" : (service.Tracking.InstalledVersion.Length > 0 ? "Найдена версия " + service.Tracking.InstalledVersion + ". Для списка камер обновите захват до 0.64.1" : "Сначала установите захват движений. После установки станет доступен список камер");
        }

        /// <summary>
        /// The avatar page is a two-column table: column 0 fills the width and column 1 is a fixed
        /// 190 pixels for the character picture. Every row is auto-sized and added through add,
        /// which spans both columns. Rows 3 to 5 are narrowed to column 0 afterwards so the picture
        /// can sit beside them. Voice and camera controls are built together, and
        /// RefreshAvatarControls decides which group is visible.
        /// </summary>
        private Panel BuildAvatarPage()
        {
            var page = new RepaintingScrollPanel { Dock = DockStyle.Fill, BackColor = background, Visible = false, AutoScroll = true };
            var flow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, Padding = new Padding(18), BackColor = background };
            flow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            flow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            // Appends the control in a new auto-sized row. RowCount++ yields the current count as
            // the row index, so the first control goes to row 0.
            Action<Control> add = control => { control.Margin = new Padding(0, 0, 0, 10); control.Anchor = AnchorStyles.Top | AnchorStyles.Left; flow.RowStyles.Add(new RowStyle(SizeType.AutoSize)); flow.Controls.Add(control, 0, flow.RowCount++); flow.SetColumnSpan(control, 2); };
            // Builds a muted, auto-sized label that wraps at 760 pixels until the resize handler
            // narrows it.
            Func<string, Label> paragraph = value => new Label { Text = value, ForeColor = muted, AutoSize = true, MaximumSize = new Size(760, 0) };
            add(new Label { Text = "Аватар · бета", ForeColor = text, Font = new Font(Font.FontFamily, 15F, FontStyle.Bold), AutoSize = true });
            add(paragraph("Управляйте персонажем голосом без камеры или движениями лица. Руки, пальцы и тело включаются отдельно. Субтитры и перевод работают независимо."));
            avatarInstall = Button(bridge.Avatar.Installed ? "Переустановить модуль" : "Установить аватаров", false); avatarInstall.Width = 260; avatarInstall.Click += async (sender, args) => await InstallAvatarModuleAsync(false); add(AvatarInstallGroup(avatarInstall, false));
            avatarModel = new ReadableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 440, BackColor = field, ForeColor = text, Font = Font };
            // The saved model is selected by matching its Id. If no model matches, the list starts
            // with no selection.
            foreach (var model in AvatarService.Models) { avatarModel.Items.Add(model); if (model.Id == config.AvatarModel) avatarModel.SelectedItem = model; }
            avatarModel.SelectedIndexChanged += (sender, args) => {
                // Choosing a model saves its Id and reloads the preview picture, which is looked
                // up by that Id.
                if (avatarModel.SelectedItem is AvatarModelChoice choice) { config.AvatarModel = choice.Id; ConfigStore.Save(config); UpdateAvatarPicture(); }
            };
            add(paragraph("1. Выберите персонажа")); add(avatarModel);
            avatarPicture = new PictureBox { Width = 170, Height = 128, SizeMode = PictureBoxSizeMode.Zoom, BackColor = field, Margin = new Padding(10, 0, 0, 0) };
            avatarMode = new ReadableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 440, BackColor = field, ForeColor = text, Font = Font };
            // Index 1 stands for the config value "camera". Any other stored value opens in voice
            // mode at index 0, and the handler writes back "camera" or "voice".
            avatarMode.Items.AddRange(new object[] { "Голосом · камера не нужна", "Камерой · лицо и движения" }); avatarMode.SelectedIndex = config.AvatarInputMode == "camera" ? 1 : 0;
            avatarMode.SelectedIndexChanged += (sender, args) => { config.AvatarInputMode = avatarMode.SelectedIndex == 1 ? "camera" : "voice"; ConfigStore.Save(config); RefreshAvatarControls(); };
            add(avatarMode);
            // Row count before the voice section. The loop further down uses it to collect that
            // section's controls into avatarVoiceControls.
            int voiceStart = flow.RowCount;
            // The microphone key is saved only when it differs from the stored one. Reloading the
            // list and reselecting the saved device therefore does not write the config again.
            add(paragraph("2. Выберите микрофон и проверьте голос")); avatarMicrophone = new ReadableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 700, BackColor = field, ForeColor = text, Font = Font }; avatarMicrophone.SelectedIndexChanged += (sender, args) => { if (avatarMicrophone.SelectedItem is AvatarMicrophoneChoice choice && choice.Key != config.AvatarMicrophone) { config.AvatarMicrophone = choice.Key; ConfigStore.Save(config); } RefreshAvatarControls(); }; add(avatarMicrophone);
            avatarRefresh = Button("Обновить список микрофонов", false); avatarRefresh.Width = 290; avatarRefresh.Click += (sender, args) => LoadAvatarMicrophones(); add(avatarRefresh);
            avatarLevel = new ProgressBar { Width = 700, Height = 16, Minimum = 0, Maximum = 100 }; add(avatarLevel);
            avatarSensitivity = new ReadableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 440, BackColor = field, ForeColor = text, Font = Font };
            avatarSensitivity.Items.AddRange(new object[] { "Обычный голос", "Тихий голос", "Шумное помещение" });
            // Stored thresholds map to bands: below 0.006 selects the quiet voice (index 1), above
            // 0.012 the noisy room (index 2), anything else the normal voice (index 0).
            avatarSensitivity.SelectedIndex = config.AvatarThreshold < 0.006 ? 1 : config.AvatarThreshold > 0.012 ? 2 : 0;
            // Each option saves a value inside its own band, so the selection survives a restart.
            // For example, the quiet voice saves 0.003, which loads back as index 1. The captions
            // page uses the same bands with a different index order.
            avatarSensitivity.SelectedIndexChanged += (sender, args) => { config.AvatarThreshold = avatarSensitivity.SelectedIndex == 1 ? 0.003 : avatarSensitivity.SelectedIndex == 2 ? 0.018 : 0.008; ConfigStore.Save(config); };
            add(avatarSensitivity);
            // Only rows at or after voiceStart are collected. The tracking panel is added after
            // this loop, so it is not hidden together with the voice rows.
            foreach (Control item in flow.Controls) if (flow.GetRow(item) >= voiceStart) avatarVoiceControls.Add(item);
            // The tracking panel is a single row of this table. RefreshAvatarControls shows it
            // only in camera mode.
            avatarCameraPanel = BuildAvatarTrackingPanel(); add(avatarCameraPanel);
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Width = 760, BackColor = background };
            avatarCheck = Button("Проверить голос · 8 секунд", false); avatarCheck.Width = 245; avatarStart = Button("Начать", true); avatarStart.Width = 125; avatarStop = Button("Остановить", false); avatarStop.Width = 140;
            // Each action button disables itself before awaiting the service call. Errors go to
            // AvatarError, and RefreshAvatarControls then recomputes the button states. The voice
            // check also receives the lifetime token.
            avatarCheck.Click += async (sender, args) => { avatarCheck.Enabled = false; try { await bridge.Avatar.CheckAsync(AvatarMicrophoneKey(), lifetime.Token); } catch (Exception error) { AvatarError(error); } RefreshAvatarControls(); };
            avatarStart.Click += async (sender, args) => { avatarStart.Enabled = false; try { await bridge.Avatar.StartAsync(AvatarMicrophoneKey()); } catch (Exception error) { AvatarError(error); } RefreshAvatarControls(); };
            avatarStop.Click += async (sender, args) => { avatarStop.Enabled = false; try { await bridge.Avatar.StopAsync(); } catch (Exception error) { AvatarError(error); } RefreshAvatarControls(); };
            actions.Controls.Add(avatarCheck); actions.Controls.Add(avatarStart); actions.Controls.Add(avatarStop); add(actions);
            // Preview errors are reported like the other avatar errors. Whether the preview button
            // is enabled is decided in RefreshAvatarControls.
            avatarPreview = Button("Посмотреть аватара в движении", false); avatarPreview.Width = 320; avatarPreview.Click += (sender, args) => { try { bridge.Avatar.OpenPreview(); } catch (Exception error) { AvatarError(error); } }; add(avatarPreview);
            add(paragraph("Предпросмотр откроется в браузере на этом ПК. Во время проверки голоса аватар движется только в предпросмотре."));
            // This label has a fixed 760 by 72 size instead of auto-sizing, so status messages of
            // different lengths do not shift the rows below. The resize handler later adjusts only
            // its width.
            avatarStatus = paragraph(bridge.Avatar.Installed ? "Выберите управление и нажмите «Начать»." : "Сначала установите модуль с шестью персонажами. Интернет нужен для установки; анимация работает на этом ПК."); avatarStatus.AutoSize = false; avatarStatus.Size = new Size(760, 72); add(avatarStatus);
            add(paragraph("3. Разместите аватара в редакторе"));
            add(paragraph("В Студии откройте редактор → «Что настраиваем» → «Аватар · бета». Включите его, выберите размер и нажмите «Применить в OBS». Bridge добавит отдельный источник в выбранную ниже сцену, под основным виджетом ФИ."));
            // Starts with one entry: the saved scene, or a placeholder text when no scene is
            // saved. The apply handler recognises the placeholder by its fixed prefix and does not
            // save it as a scene name.
            avatarScene = new ReadableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 700, BackColor = field, ForeColor = text, Font = Font }; avatarScene.Items.Add(config.AvatarScene.Length > 0 ? config.AvatarScene : "Текущая сцена OBS при первом применении"); avatarScene.SelectedIndex = 0; add(avatarScene);
            var placementActions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Width = 760, BackColor = background };
            var refreshScenes = Button("Обновить сцены OBS", false); refreshScenes.Width = 240;
            refreshScenes.Click += async (sender, args) => {
                // Reloads the scene names from OBS. It reselects the saved scene, otherwise the
                // scene currently active in OBS. If neither is in the list, nothing is selected
                // and the apply button reports that a scene must be chosen.
                try { var data = await bridge.GetObsInventoryAsync(); avatarScene.Items.Clear(); foreach (var scene in data.Scenes) avatarScene.Items.Add(scene); int index = avatarScene.Items.IndexOf(config.AvatarScene); if (index < 0) index = avatarScene.Items.IndexOf(bridge.GetStatus().Obs.CurrentScene); if (index >= 0) avatarScene.SelectedIndex = index; }
                catch (Exception error) { AvatarError(error); }
            };
            avatarApply = Button("Разместить в этой сцене", false); avatarApply.Width = 240;
            avatarApply.Click += async (sender, args) => {
                try {
                    if (avatarScene.SelectedItem == null) throw new InvalidOperationException("Выберите сцену OBS.");
                    // A real scene name is saved before the config is stored and SyncAvatarAsync
                    // runs. With the placeholder selected the saved scene is left unchanged.
                    string selected = Convert.ToString(avatarScene.SelectedItem); if (!selected.StartsWith("Текущая сцена OBS", StringComparison.Ordinal)) config.AvatarScene = selected;
                    ConfigStore.Save(config); await bridge.SyncAvatarAsync();
                } catch (Exception error) { AvatarError(error); }
            };
            placementActions.Controls.Add(refreshScenes); placementActions.Controls.Add(avatarApply); add(placementActions);
            avatarPlacementStatus = paragraph("После применения здесь появится результат размещения в OBS."); add(avatarPlacementStatus);
            add(paragraph("Для эфира без лица скройте источник настоящей камеры в эфирной сцене OBS. Bridge не меняет его видимость. При потере отслеживания персонаж возвращается в спокойную позу. Закрытие окна Bridge оставляет программу в трее; «Остановить» освобождает камеру и микрофон аватара."));
            var forget = Button("Забыть привязку аватара", false); forget.Width = 270;
            // Only the stored placements and the scene name are cleared. The status text tells the
            // user that the OBS sources themselves stay in place.
            forget.Click += (sender, args) => { config.AvatarPlacements.Clear(); config.AvatarScene = ""; ConfigStore.Save(config); avatarStatus.Text = "Привязка забыта. Источники OBS сохранены. Удалите ненужный источник аватара в OBS, затем примените макет снова."; };
            add(forget);
            foreach (Control item in flow.Controls)
            {
                // Rows 3 to 5 (the character heading, the model list and the mode list) are
                // limited to column 0, leaving column 1 free for the picture.
                int row = flow.GetRow(item); if (row >= 3 && row <= 5) flow.SetColumnSpan(item, 1);
            }
            // The picture spans rows 3 to 5 in column 1, beside the three narrowed rows.
            flow.Controls.Add(avatarPicture, 1, 3); flow.SetRowSpan(avatarPicture, 3);
            // The usable width is the table's client width minus 42, at least 260. Single-column
            // rows get 190 less. Labels wrap at that width, fixed-size labels take it as their
            // width, and lists, bars and panels are capped at 700. Example: a client width of 1000
            // gives 958, so the model list (one column) would be 768 and is capped at 700.
            flow.Resize += (sender, args) => { int width = Math.Max(260, flow.ClientSize.Width - 42); foreach (Control item in flow.Controls) { int controlWidth = flow.GetColumnSpan(item) == 1 ? width - 190 : width; if (item is Label label) { label.MaximumSize = new Size(Math.Max(200, controlWidth), 0); if (!label.AutoSize) label.Width = Math.Max(200, controlWidth); } else if (item is ComboBox || item is ProgressBar || item is FlowLayoutPanel || item is TableLayoutPanel) item.Width = Math.Min(Math.Max(200, controlWidth), 700); } };
            page.Controls.Add(flow);
            // These run only after all avatar controls exist, because RefreshAvatarControls
            // returns early while avatarStart or avatarStatus is still null.
            LoadAvatarMicrophones(); UpdateAvatarPicture(); RefreshAvatarControls();
            // The camera list is loaded when the page is shown, and only if the tracking module is
            // installed, the service is idle and the list is still empty, so switching pages does
            // not re-list cameras every time.
            page.VisibleChanged += async (sender, args) => { try { if (page.Visible && bridge.Avatar.Tracking.Installed && !bridge.Avatar.Busy && avatarCamera.Items.Count == 0) await LoadAvatarCameras(); } catch (Exception error) { AvatarError(error); } };
            return page;
        }

        /// <summary>
        /// Returns an empty string when no microphone is selected.
        /// </summary>
        private string AvatarMicrophoneKey() { return avatarMicrophone.SelectedItem is AvatarMicrophoneChoice choice ? choice.Key : ""; }

        /// <summary>
        /// Rebuilds the avatar microphone list from AvatarMicrophone.Devices and reselects the
        /// saved key. A single device is selected automatically, and an empty list puts a hint into
        /// the status label. The controls are recomputed even when listing fails.
        /// </summary>
        private void LoadAvatarMicrophones()
        {
            try
            {
                avatarMicrophone.Items.Clear();
                foreach (var choice in AvatarMicrophone.Devices()) { avatarMicrophone.Items.Add(choice); if (choice.Key == config.AvatarMicrophone) avatarMicrophone.SelectedItem = choice; }
                if (avatarMicrophone.Items.Count == 1) avatarMicrophone.SelectedIndex = 0;
                if (avatarMicrophone.Items.Count == 0 && avatarStatus != null) avatarStatus.Text = "Подключите микрофон и разрешите доступ к нему в Windows, затем обновите список.";
            }
            catch (Exception error) { AvatarError(error); }
            RefreshAvatarControls();
        }

        /// <summary>
        /// Replaces the character preview with the waist image for the current model, found under
        /// the module's previews folder. The previous image is disposed first. If the file is
        /// missing, the picture stays empty.
        /// </summary>
        private void UpdateAvatarPicture()
        {
            if (avatarPicture == null) return;
            var old = avatarPicture.Image; avatarPicture.Image = null; if (old != null) old.Dispose();
            string path = Path.Combine(bridge.Avatar.DirectoryPath, "previews", config.AvatarModel + "-waist.png");
            // The file image is copied into a new Bitmap and disposed at once, because an Image
            // from Image.FromFile keeps its file locked for as long as it lives.
            if (File.Exists(path)) using (var image = Image.FromFile(path)) avatarPicture.Image = new Bitmap(image);
        }

        /// <summary>
        /// Cancellation is shown as a neutral message; any other exception shows its message in
        /// red. Both cases are logged with the exception type.
        /// </summary>
        private void AvatarError(Exception error) { SetAvatarStatus(error is OperationCanceledException ? "Действие отменено." : error.Message, !(error is OperationCanceledException)); Log.Write("Аватар: " + error.GetType().Name + ": " + error.Message); }

        /// <summary>
        /// Recomputes every avatar control from the service state and the selected mode. It returns
        /// early until the page is built, and also when the snapshot of the tracked state equals
        /// the one applied last time.
        /// </summary>
        private void RefreshAvatarControls()
        {
            if (avatarStart == null || avatarStatus == null) return;
            var service = bridge.Avatar;
            bool camera = avatarMode.SelectedIndex == 1;
            // In camera mode a running camera check counts as not blocking. This lets Start be
            // pressed while the check runs, unless a start is already in progress.
            bool cameraChecking = camera && service.Checking && service.Tracking.Running && !service.Starting;
            // Ready requires the installed module, an idle service (or the camera-check case
            // above), and a device for the current mode: the tracking module plus a selected
            // camera in camera mode, a selected microphone in voice mode.
            bool ready = service.Installed && (!service.Busy || cameraChecking) && (camera ? service.Tracking.Installed && avatarCamera.SelectedItem != null : avatarMicrophone.SelectedItem != null);
            // Snapshot of every value that affects the controls below, joined with "|". The
            // selected device is covered only through the ready value.
            var controlState = string.Join("|", new[] { camera.ToString(), ready.ToString(), service.Installed.ToString(), service.Busy.ToString(), service.Running.ToString(), service.Checking.ToString(), service.Starting.ToString(), service.Installing.ToString(), service.Tracking.Installed.ToString(), service.Tracking.Installing.ToString(), string.IsNullOrWhiteSpace(service.Tracking.LastDiagnostic).ToString(), service.Tracking.Listing.ToString(), avatarInstallTarget.ToString(), (avatarInstallCancellation != null && avatarInstallCancellation.IsCancellationRequested).ToString() });
            if (controlState == avatarControlState) return;
            avatarControlState = controlState;
            avatarStart.Text = service.Starting ? "Запускаем…" : "Начать";
            // Start and the voice check share the same readiness rule. The check button is visible
            // only in voice mode.
            avatarStart.Enabled = avatarCheck.Enabled = ready;
            avatarCheck.Visible = !camera;
            foreach (var control in avatarVoiceControls) control.Visible = !camera;
            avatarCameraPanel.Visible = camera;
            // Stop stays usable during any of running, checking or starting, so each of them can
            // be interrupted.
            avatarStop.Enabled = service.Running || service.Checking || service.Starting;
            RefreshAvatarModuleButtons();
            // Device, mode and sensitivity selectors are locked while the service is busy, so the
            // running session keeps the inputs it started with.
            avatarRefresh.Enabled = avatarCamera.Enabled = avatarBody.Enabled = avatarHands.Enabled = avatarMode.Enabled = avatarSensitivity.Enabled = avatarMicrophone.Enabled = !service.Busy;
            avatarPreview.Enabled = service.Installed && !service.Installing;
            avatarModel.Enabled = !service.Installing;
            avatarApply.Enabled = service.Installed;
            avatarCameraRefresh.Enabled = service.Tracking.Installed && !service.Busy;
            // The camera check is allowed in camera mode when ready and no check is running yet,
            // or while the avatar is running.
            avatarCameraCheck.Enabled = camera && ((ready && !cameraChecking) || service.Running);
            // The copy-diagnostic button appears only while the tracking service holds a non-blank
            // diagnostic text.
            avatarCameraDiagnostic.Visible = !string.IsNullOrWhiteSpace(service.Tracking.LastDiagnostic);
        }

        /// <summary>
        /// Builds the camera-mode section as a one-column auto-sized table. It holds the tracking
        /// install group, camera list and buttons, help, the hands and body switches, notes and the
        /// diagnostic button. Labels wrap at 680 pixels until the size handler adjusts them.
        /// </summary>
        private TableLayoutPanel BuildAvatarTrackingPanel()
        {
            var flow = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Width = 700, BackColor = background };
            flow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Action<Control> add = control => { control.Margin = new Padding(0, 0, 0, 10); control.Anchor = AnchorStyles.Top | AnchorStyles.Left; flow.RowStyles.Add(new RowStyle(SizeType.AutoSize)); flow.Controls.Add(control, 0, flow.RowCount++); };
            Func<string, Label> paragraph = value => new Label { Text = value, AutoSize = true, ForeColor = muted, MaximumSize = new Size(680, 0) };
            avatarTrackingInstall = Button("Установить захват движений", false); avatarTrackingInstall.Width = 310; avatarTrackingInstall.Click += async (sender, args) => await InstallAvatarModuleAsync(true); add(AvatarInstallGroup(avatarTrackingInstall, true));
            add(paragraph("2. Выберите камеру и проверьте кадр"));
            avatarCamera = new ReadableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 680, BackColor = field, ForeColor = text, Font = Font };
            // Unlike the microphone list, every camera selection is saved, including the
            // reselection made by LoadAvatarCameras.
            avatarCamera.SelectedIndexChanged += (sender, args) => { if (avatarCamera.SelectedItem is AvatarCameraChoice choice) { config.AvatarCameraKey = choice.Key; ConfigStore.Save(config); } RefreshAvatarControls(); };
            add(avatarCamera);
            var cameraActions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Width = 680, BackColor = background };
            avatarCameraRefresh = Button("Обновить список камер", false); avatarCameraRefresh.Width = 245;
            // The refresh button disables itself while listing. RefreshAvatarControls restores its
            // state from the service afterwards.
            avatarCameraRefresh.Click += async (sender, args) => { avatarCameraRefresh.Enabled = false; try { await LoadAvatarCameras(); } catch (Exception error) { AvatarError(error); } RefreshAvatarControls(); };
            cameraActions.Controls.Add(avatarCameraRefresh);
            avatarCameraCheck = Button("Проверить кадр", false); avatarCameraCheck.Width = 190;
            avatarCameraCheck.Click += async (sender, args) => await ShowAvatarCameraPreview();
            cameraActions.Controls.Add(avatarCameraCheck);
            add(cameraActions);
            var sharingHelp = Button("Камера занята OBS? Как подключить", false); sharingHelp.Width = 360;
            // Shows a fixed, step-by-step dialog about sharing a camera already opened by OBS
            // through its virtual camera.
            sharingHelp.Click += (sender, args) => MessageBox.Show(this, "Для Sony через Imaging Edge Webcam и других камер, уже открытых в OBS:\n\n1. В OBS нажмите шестерёнку рядом с «Запустить виртуальную камеру»\n2. Выберите выход «Источник» и исходную камеру Sony\n3. Запустите виртуальную камеру\n4. Здесь нажмите «Обновить список камер» и выберите OBS Virtual Camera\n\nНужен весь кадр исходной камеры, без рамки ФИ и без аватара. OBS продолжит работать с камерой, а Bridge получит её изображение из OBS.\n\nВыход виртуальной камеры изменится и в других программах, которые её используют.", "Камера из OBS · настройка один раз", MessageBoxButtons.OK, MessageBoxIcon.Information);
            add(sharingHelp);
            avatarHands = new ReadableCheckBox { Text = "Отслеживать руки и пальцы · бета", Checked = config.AvatarTrackHands, ForeColor = text, BackColor = background, Font = Font, AutoSize = true };
            // The hands and body switches only save the config. How the tracking service uses
            // these values is not decided here.
            avatarHands.CheckedChanged += (sender, args) => { config.AvatarTrackHands = avatarHands.Checked; ConfigStore.Save(config); };
            add(avatarHands);
            avatarBody = new ReadableCheckBox { Text = "Тело и ноги · бета", Checked = config.AvatarTrackBody, ForeColor = text, BackColor = background, Font = Font, AutoSize = true };
            avatarBody.CheckedChanged += (sender, args) => { config.AvatarTrackBody = avatarBody.Checked; ConfigStore.Save(config); };
            add(avatarBody);
            add(paragraph("Руки: в кадре нужны плечи, локти и кисти. Тело: отойдите так, чтобы были видны голова и стопы. Чем мельче кисти в кадре, тем сложнее различить пальцы. У осьминога движения передаются щупальцам."));
            add(paragraph("Если игра тормозит, отключите тело или руки. Захват работает на процессоре, отдельно от NVIDIA для перевода. При перекрытии рук или ног персонаж плавно возвращает их в спокойную позу."));
            add(paragraph("Кадр виден только вам в окне проверки. Видео не отправляется в Студию или на сервер."));
            avatarCameraDiagnostic = Button("Скопировать ошибку камеры", false); avatarCameraDiagnostic.Width = 310;
            // Copies the last tracking diagnostic, prefixed with the application name and
            // Program.Version, to the clipboard. When the diagnostic is blank nothing is copied.
            avatarCameraDiagnostic.Click += (sender, args) => { string diagnostic = bridge.Avatar.Tracking.LastDiagnostic; if (!string.IsNullOrWhiteSpace(diagnostic)) Clipboard.SetText("ZalteTra " + Program.Version + Environment.NewLine + diagnostic); };
            add(avatarCameraDiagnostic);
            // The width is the client width minus 12, at least 220. Labels wrap at it, and lists
            // and panels take it as their width.
            flow.SizeChanged += (sender, args) => { int width = Math.Max(220, flow.ClientSize.Width - 12); foreach (Control item in flow.Controls) { if (item is Label label) label.MaximumSize = new Size(width, 0); else if (item is ComboBox || item is FlowLayoutPanel || item is TableLayoutPanel) item.Width = width; } };
            return flow;
        }

        /// <summary>
        /// Returns an empty string when no camera is selected.
        /// </summary>
        private string AvatarCameraKey() { return avatarCamera.SelectedItem is AvatarCameraChoice choice ? choice.Key : ""; }

        /// <summary>
        /// The device list is awaited before the combo is cleared, so the old entries stay visible
        /// while cameras are listed. The saved key is reselected and a single camera is selected
        /// automatically. Errors are not caught here; both callers catch them.
        /// </summary>
        private async Task LoadAvatarCameras()
        {
            var cameras = await bridge.Avatar.Tracking.DevicesAsync(lifetime.Token); avatarCamera.Items.Clear();
            foreach (var camera in cameras) { avatarCamera.Items.Add(camera); if (camera.Key == config.AvatarCameraKey) avatarCamera.SelectedItem = camera; }
            if (avatarCamera.Items.Count == 1) avatarCamera.SelectedIndex = 0;
        }

        /// <summary>
        /// The captions page is a single-column table. All controls are created first and then
        /// added, one auto-sized row each, in the order of the array further down. Status and hint
        /// labels are switched to auto-size with an 800-pixel wrap limit, so long messages grow the
        /// row instead of being cut off.
        /// </summary>
        private Panel BuildCaptionsPage()
        {
            var page = new RepaintingScrollPanel { Dock = DockStyle.Fill, BackColor = background, Visible = false, AutoScroll = true };
            var flow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Padding = new Padding(18), BackColor = background };
            flow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            captionLayout = flow;
            var title = new Label { Text = "Субтитры и перевод", Font = new Font(Font, FontStyle.Bold), ForeColor = text, Height = 30, Width = 800 };
            var intro = new Label { Text = "Речь распознаётся на этом компьютере. Аудио не отправляется на сервер и не записывается в файлы. Модуль GigaAM устанавливается отдельно; микрофон включается только после нажатия «Начать».", ForeColor = muted, Height = 58, Width = 800 };
            captionInstall = Button(captions.Installed ? "Переустановить модуль" : captions.UpdateAvailable ? "Обновить модуль" : "Установить модуль", false);
            captionInstall.Width = 235;
            captionInstall.Click += async (sender, args) => {
                captionInstall.Enabled = false;
                // After a successful install the microphone list is loaded right away, since it is
                // only loaded at startup when the module is already installed.
                try { await captions.InstallAsync(lifetime.Token); await LoadCaptionMicrophonesAsync(); }
                catch (Exception error) { captionsStatus.Text = error.Message; captionsStatus.ForeColor = red; Log.Write("Модуль субтитров: " + error.GetType().Name + ": " + error.Message); }
                RefreshCaptionControls();
            };
            var micLabel = new Label { Text = "Микрофон", ForeColor = text, Width = 800, Height = 25, Margin = new Padding(0, 22, 0, 0) };
            captionMicrophone = new ReadableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 720, Height = 34, BackColor = field, ForeColor = text, Font = Font };
            // The microphone key is saved only when it changes, then the caption buttons are
            // recomputed, because start and check need a selected microphone.
            captionMicrophone.SelectedIndexChanged += (sender, args) => { if (captionMicrophone.SelectedItem is CaptionMicrophone choice && choice.Key != config.CaptionMicrophone) { config.CaptionMicrophone = choice.Key; ConfigStore.Save(config); } RefreshCaptionControls(); };
            captionRefresh = Button("Обновить список микрофонов", false); captionRefresh.Width = 270; captionRefresh.Click += async (sender, args) => await LoadCaptionMicrophonesAsync();
            var levelLabel = new Label { Text = "Уровень звука · индикатор работает после запуска", ForeColor = muted, Width = 800, Height = 25, Margin = new Padding(0, 14, 0, 0) };
            captionCheck = Button("Проверить микрофон (8 секунд)", false); captionCheck.Width = 320;
            captionCheck.Click += async (sender, args) => {
                // The button is disabled while the eight-second check runs and then re-enabled
                // through RefreshCaptionControls.
                captionCheck.Enabled = false; captionsStatus.Text = "Проверяем микрофон. Эта проверка не запускает субтитры.";
                // The result reaches the status line through captions.Changed.
                try { var microphone = captionMicrophone.SelectedItem as CaptionMicrophone; await captions.CheckMicrophoneAsync(microphone == null ? "" : microphone.Key); }
                catch (Exception error) { captionsStatus.Text = error.Message; captionsStatus.ForeColor = red; Log.Write("Проверка микрофона: " + error.GetType().Name + ": " + error.Message); }
                RefreshCaptionControls();
            };
            captionLevel = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Width = 720, Height = 16 };
            var sensitivityLabel = new Label { Text = "Порог слышимости", ForeColor = text, Width = 800, Height = 25, Margin = new Padding(0, 14, 0, 0) };
            captionSensitivity = new ReadableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340, BackColor = field, ForeColor = text };
            captionSensitivity.Items.AddRange(new object[] { "Тихий микрофон", "Обычный голос", "Шумное помещение" });
            // Same bands as the avatar page, but in a different index order: below 0.006 is the
            // quiet option at index 0, above 0.012 the noisy room at index 2, anything else the
            // normal voice at index 1.
            captionSensitivity.SelectedIndex = config.CaptionThreshold < 0.006 ? 0 : config.CaptionThreshold > 0.012 ? 2 : 1;
            captionSensitivity.SelectedIndexChanged += (sender, args) => {
                // Saves 0.003, 0.018 or 0.008, each inside the band that maps back to the same
                // index.
                config.CaptionThreshold = captionSensitivity.SelectedIndex == 0 ? 0.003 : captionSensitivity.SelectedIndex == 2 ? 0.018 : 0.008;
                ConfigStore.Save(config);
            };
            // A fixed-height row with no wrapping, so the start and stop buttons stay side by
            // side.
            var actions = new FlowLayoutPanel { Width = 780, Height = 52, WrapContents = false, Margin = new Padding(0, 18, 0, 0) };
            captionStart = Button("Начать", true); captionStart.Width = 150;
            captionStop = Button("Остановить", false); captionStop.Width = 150;
            // Start passes the selected microphone's key, or an empty string when none is
            // selected. Failures replace the status line in red and are logged.
            captionStart.Click += async (sender, args) => {
                captionStart.Enabled = false; captionsStatus.Text = "Запускаем микрофон и распознавание…";
                try { var microphone = captionMicrophone.SelectedItem as CaptionMicrophone; await captions.StartAsync(microphone == null ? "" : microphone.Key); }
                catch (Exception error) { captionsStatus.Text = error.Message; captionsStatus.ForeColor = red; Log.Write("Запуск субтитров: " + error.GetType().Name + ": " + error.Message); }
                RefreshCaptionControls();
            };
            // Stop disables itself and relies on RefreshCaptionControls to enable it again only
            // while captions are running.
            captionStop.Click += async (sender, args) => { captionStop.Enabled = false; await captions.StopAsync(); RefreshCaptionControls(); };
            actions.Controls.Add(captionStart); actions.Controls.Add(captionStop);
            // The initial hint depends on the module state: installed, an update available, or not
            // installed.
            captionsStatus = new Label { Text = captions.Installed ? "Выберите микрофон и нажмите «Проверить микрофон». Для субтитров нажмите «Начать»." : captions.UpdateAvailable ? "Доступно улучшение субтитров для быстрой речи. Нажмите «Обновить модуль»." : "Микрофон выключен. Сначала установите модуль (около 200 МБ).", ForeColor = muted, Width = 800, Height = 68 };
            var editorHint = new Label { Text = "В редакторе сцены включите модуль «Субтитры», настройте его вид и нажмите «Применить в OBS». Текст появляется короткими фразами после паузы в речи. Закрытие окна оставляет Bridge в трее; для выключения микрофона нажмите «Остановить» или полностью выйдите из Bridge.", ForeColor = muted, Width = 800, Height = 86 };

            var translationTitle = new Label { Text = "Перевод на английский", Font = new Font(Font, FontStyle.Bold), ForeColor = text, Width = 800, Height = 28, Margin = new Padding(0, 12, 0, 0) };
            translationInstall = Button(captions.Translation.Installed ? "Переустановить переводчик" : "Установить переводчик", false);
            translationInstall.Width = 275;
            translationGpuInstall = Button("Добавить поддержку NVIDIA", false);
            translationGpuInstall.Width = 290;
            translationEnabled = new ReadableCheckBox { Text = "Переводить на английский", Checked = config.TranslationEnabled, BackColor = background, ForeColor = text, Width = 500, Height = 32 };
            translationDevice = new ReadableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420, BackColor = field, ForeColor = text };
            translationDevice.Items.AddRange(new object[] { "Процессор · рекомендуется для начала", "Авто · NVIDIA или процессор", "Видеокарта NVIDIA" });
            // Config "auto" maps to index 1, "cuda" to index 2, and any other value to index 0.
            // The change handler writes "auto", "cuda" or "cpu" back.
            translationDevice.SelectedIndex = config.TranslationDevice == "auto" ? 1 : config.TranslationDevice == "cuda" ? 2 : 0;
            translationDeviceHint = new Label { AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = muted, Margin = new Padding(3, 4, 3, 12) };
            var translationScopeHint = new Label { Text = "Этот выбор влияет только на перевод. Русские субтитры распознаются на процессоре при любом режиме.", AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = muted, Margin = new Padding(3, 0, 3, 12) };
            translationStatus = new Label { Text = captions.Translation.Installed ? "Переводчик установлен. Для проверки нажмите «Проверить перевод». Для эфира включите «Переводить на английский» и нажмите «Начать»." : "Бесплатный локальный перевод. Для начала достаточно процессора. Установка скачает около 100 МБ; модуль NVIDIA — отдельно, около 380 МБ.", ForeColor = muted, Width = 800, Height = 64 };
            translationRepair = Button("Установить компонент Windows", false);
            // Hidden until RefreshCaptionControls sees the translation error code for a missing
            // runtime. It then opens the runtime download page in the browser.
            translationRepair.Width = 310; translationRepair.Visible = false;
            translationRepair.Click += (sender, args) => Program.OpenUrl("https://aka.ms/vc14/vc_redist.x64.exe");
            translationCopyError = Button("Скопировать ошибку", false); translationCopyError.Width = 245; translationCopyError.Visible = false;
            translationCheck = Button("Проверить перевод", false);
            translationCheck.Width = 275;
            translationCheck.Click += async (sender, args) => {
                translationCheck.Enabled = false;
                // The result reaches the status line through Translation.Changed.
                try { await captions.Translation.CheckAsync(lifetime.Token); }
                catch (Exception error) { translationStatus.Text = error.Message; translationStatus.ForeColor = red; Log.Write("Проверка перевода: " + error.GetType().Name + ": " + error.Message); }
                RefreshCaptionControls();
            };
            translationCopyError.Click += (sender, args) => {
                // The copy button is visible only while LastDiagnostic is non-empty. If the
                // clipboard call still fails, the catch shows a message pointing to the log
                // instead.
                try { Clipboard.SetText(captions.Translation.LastDiagnostic); translationStatus.Text = "Ошибка скопирована. Пришлите этот текст в поддержку. Запись речи в него не входит."; translationStatus.ForeColor = muted; }
                catch { translationStatus.Text = "Не удалось скопировать ошибку. Она также записана в журнал на вкладке «Настройки»."; }
            };
            // Both install buttons disable themselves, install the CPU or GPU variant with the
            // lifetime token, and report failures in the translation status line before the
            // buttons are recomputed.
            translationInstall.Click += async (sender, args) => { translationInstall.Enabled = false; try { await captions.Translation.InstallAsync(false, lifetime.Token); RefreshCaptionControls(); } catch (Exception error) { translationStatus.Text = error.Message; translationStatus.ForeColor = red; Log.Write("Модуль перевода: " + error.GetType().Name + ": " + error.Message); } RefreshCaptionControls(); };
            translationGpuInstall.Click += async (sender, args) => { translationGpuInstall.Enabled = false; try { await captions.Translation.InstallAsync(true, lifetime.Token); RefreshCaptionControls(); } catch (Exception error) { translationStatus.Text = error.Message; translationStatus.ForeColor = red; Log.Write("Модуль перевода GPU: " + error.GetType().Name + ": " + error.Message); } RefreshCaptionControls(); };
            // The status line is replaced only when translation is switched off or captions are
            // not running. While captions run with translation on, the messages from the
            // translation service stay visible.
            translationEnabled.CheckedChanged += (sender, args) => { config.TranslationEnabled = translationEnabled.Checked; ConfigStore.Save(config); captions.RefreshTranslation(); if (!translationEnabled.Checked || !captions.Running) { translationStatus.Text = translationEnabled.Checked ? "Перевод включён. Нажмите «Начать» для субтитров." : "Перевод выключен. Работают только русские субтитры."; translationStatus.ForeColor = muted; } };
            // Changing the device saves it, asks the caption service to refresh translation, and
            // updates the hint and GPU install button through RefreshCaptionControls.
            translationDevice.SelectedIndexChanged += (sender, args) => { config.TranslationDevice = translationDevice.SelectedIndex == 1 ? "auto" : translationDevice.SelectedIndex == 2 ? "cuda" : "cpu"; ConfigStore.Save(config); captions.RefreshTranslation(); RefreshCaptionControls(); };
            // These labels become auto-sized with an 800-pixel wrap limit and at least 30 pixels
            // of height, so short texts keep a stable row.
            foreach (Label label in new[] { intro, captionsStatus, translationStatus, editorHint, translationDeviceHint, translationScopeHint })
            {
                label.AutoSize = true;
                label.MaximumSize = new Size(800, 0);
                label.MinimumSize = new Size(0, 30);
            }
            // The array order is the visual order of the rows: caption controls first, then
            // translation controls, and the editor hint last.
            foreach (var item in new Control[] { title, intro, captionInstall, micLabel, captionMicrophone, captionRefresh, captionCheck, levelLabel, captionLevel, sensitivityLabel, captionSensitivity, actions, captionsStatus, translationTitle, translationInstall, translationEnabled, translationDevice, translationDeviceHint, translationScopeHint, translationGpuInstall, translationCheck, translationStatus, translationRepair, translationCopyError, editorHint })
            {
                flow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                flow.Controls.Add(item, 0, flow.RowCount++);
            }
            flow.Resize += (sender, args) => {
                // The width is the client width minus the table's horizontal padding and 8 pixels,
                // at least 260. Wide controls take it as their width and wrapping labels use it as
                // their limit.
                int width = Math.Max(260, flow.ClientSize.Width - flow.Padding.Horizontal - 8);
                foreach (Control item in new Control[] { title, intro, micLabel, captionMicrophone, levelLabel, captionLevel, sensitivityLabel, captionsStatus, editorHint, translationTitle, translationStatus, translationEnabled, actions })
                    item.Width = width;
                foreach (Label item in new[] { intro, captionsStatus, translationStatus, editorHint, translationDeviceHint, translationScopeHint })
                    item.MaximumSize = new Size(width, 0);
            };
            page.Controls.Add(flow);
            RefreshCaptionControls();
            return page;
        }

        /// <summary>
        /// Recomputes every caption and translation control from the services' state. It returns
        /// until the page is built. Layout is suspended while many properties change and resumed in
        /// finally, so an exception cannot leave the table suspended.
        /// </summary>
        private void RefreshCaptionControls()
        {
            if (captionInstall == null || captionStart == null)
                return;
            if (captionLayout != null)
                captionLayout.SuspendLayout();
            try
            {
                // A translation install or check blocks caption install, start and check until it
                // finishes.
                bool translationBusy = captions.Translation.Installing || captions.Translation.Checking;
                captionInstall.Enabled = !captions.Busy && !translationBusy;
                captionInstall.Text = captions.Installed ? "Переустановить модуль" : captions.UpdateAvailable ? "Обновить модуль" : "Установить модуль";
                captionRefresh.Enabled = captions.Installed && !captions.Busy;
                captionMicrophone.Enabled = captionSensitivity.Enabled = !captions.Busy;
                // Start and check need the caption module, an idle caption service, no translation
                // work, and a selected microphone.
                captionStart.Enabled = captions.Installed && !captions.Busy && !translationBusy && captionMicrophone.SelectedItem != null;
                captionStop.Enabled = captions.Running;
                if (captionCheck != null) captionCheck.Enabled = captions.Installed && !captions.Busy && !translationBusy && captionMicrophone.SelectedItem != null;
                if (translationInstall != null)
                {
                    // Translation controls need the caption module to be installed and not
                    // installing. The switch and device list also need the translator itself.
                    translationInstall.Enabled = captions.Installed && !captions.Installing && !translationBusy;
                    translationInstall.Text = captions.Translation.Installing ? "Устанавливаем переводчик…" : (captions.Translation.Installed ? "Переустановить переводчик" : "Установить переводчик");
                    translationEnabled.Enabled = captions.Translation.Installed && !captions.Installing && !translationBusy;
                    translationEnabled.Text = "Переводить на английский";
                    translationDevice.Enabled = translationEnabled.Enabled;
                    // The hint text follows the selected device: index 1 for automatic choice,
                    // index 2 for the GPU, anything else for the processor.
                    translationDeviceHint.Text = translationDevice.SelectedIndex == 1 ? "Авто при запуске пробует NVIDIA, если её модуль установлен. Если видеокарта недоступна или произошла ошибка, перевод продолжится на процессоре. Выбор зависит от доступности NVIDIA; нагрузка игры автоматически не оценивается." : (translationDevice.SelectedIndex == 2 ? "Попробуйте NVIDIA, если перевод запаздывает на процессоре, а у видеокарты есть свободные ресурсы. Скачайте модуль и нажмите «Проверить перевод». Если игра уже загружает видеокарту целиком, начните с процессора. При ошибке NVIDIA Bridge продолжит перевод на процессоре." : "Подходит для первого запуска и когда видеокарта занята игрой. Перевод использует до двух потоков процессора. Если он успевает за речью, устанавливать NVIDIA не требуется. При задержках можно попробовать видеокарту со свободными ресурсами.");
                    // The GPU install button appears only when a non-CPU device is chosen and the
                    // GPU part is not installed yet.
                    translationGpuInstall.Visible = translationDevice.SelectedIndex != 0 && !captions.Translation.GpuInstalled;
                    translationGpuInstall.Enabled = translationEnabled.Enabled;
                    translationCheck.Enabled = captions.Translation.Installed && !captions.Busy && !translationBusy;
                    translationCheck.Text = captions.Translation.Checking ? "Проверяем перевод…" : "Проверить перевод";
                    // The runtime repair button appears only for this error code from the
                    // translation service.
                    translationRepair.Visible = captions.Translation.LastErrorCode == "VC_RUNTIME_MISSING";
                    translationCopyError.Visible = !String.IsNullOrEmpty(captions.Translation.LastDiagnostic);
                }
            }
            finally
            {
                if (captionLayout != null)
                {
                    captionLayout.ResumeLayout(true);
                    captionLayout.Invalidate(true);
                }
            }
        }

        /// <summary>
        /// Reloads the caption microphone list and reselects the saved key. A single device is
        /// selected automatically, and an empty list writes a hint to the status line. It returns
        /// early before the page exists.
        /// </summary>
        private async Task LoadCaptionMicrophonesAsync()
        {
            if (captionMicrophone == null)
                return;
            try
            {
                // The list is cleared before the await, so it stays empty while devices are listed
                // and no stale entry can be chosen.
                captionMicrophone.Items.Clear();
                var devices = await captions.GetMicrophonesAsync();
                foreach (var device in devices)
                {
                    captionMicrophone.Items.Add(device);
                    if (device.Key == config.CaptionMicrophone)
                        captionMicrophone.SelectedItem = device;
                }
                if (captionMicrophone.Items.Count == 1)
                    captionMicrophone.SelectedIndex = 0;
                if (captionMicrophone.Items.Count == 0)
                    captionsStatus.Text = "Подключите и разрешите в Windows микрофон, который должен распознаваться.";
            }
            catch (Exception error)
            {
                captionsStatus.Text = error.Message;
                captionsStatus.ForeColor = red;
                Log.Write("Список микрофонов субтитров: " + error.GetType().Name + ": " + error.Message);
            }
            // Runs after success and failure, so start and check reflect whether a microphone is
            // now selected.
            RefreshCaptionControls();
        }

        /// <summary>
        /// Builds the frames page as a four-row table: an OBS status strip (84 px), the
        /// auto-placement switch (112 px), the auto-sized frame cards, and the action buttons (60
        /// px). The page scrolls, and its resize handler keeps the table at least 760 pixels wide.
        /// </summary>
        private Panel BuildObsPage()
        {
            var page = Page();
            page.AutoScroll = true;
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 4, Padding = new Padding(8, 4, 8, 12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            var status = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(31, 24, 37), Margin = new Padding(0, 0, 0, 8) };
            obsConnectionState = new Label { Left = 18, Top = 10, Width = 520, Height = 24, Text = "Проверяем OBS…", Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = orange };
            obsConnectionHint = new Label { Left = 18, Top = 35, Width = 880, Height = 42, Text = "Здесь вы связываете декоративную рамку из Студии с настоящим источником OBS. Подключение к OBS находится во вкладке «Настройки».", ForeColor = muted };
            status.Resize += (sender, args) => obsConnectionHint.Width = Math.Max(300, status.ClientSize.Width - 36);
            status.Controls.Add(obsConnectionHint); status.Controls.Add(obsConnectionState); layout.Controls.Add(status, 0, 0);
            var autoPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18), Margin = new Padding(0, 0, 0, 8) };
            autoPanel.BackColor = Color.FromArgb(39, 25, 22);
            autoFrames = new ReadableCheckBox { AutoSize = false, Left = 18, Top = 15, Width = 520, Height = 26, Text = "Разрешить автоматическое размещение рамок", Checked = config.AutoFrameSyncEnabled, Font = new Font(Font, FontStyle.Bold), BackColor = Color.FromArgb(39, 25, 22), ForeColor = text, UseVisualStyleBackColor = false };
            frameHint = new Label { Left = 18, Top = 47, Width = 880, Height = 42, ForeColor = muted };
            // Switching auto-placement saves the config, tells the bridge that frame settings
            // changed, and rewrites the hint under the switch.
            autoFrames.CheckedChanged += (sender, args) => { config.AutoFrameSyncEnabled = autoFrames.Checked; ConfigStore.Save(config); bridge.FrameSettingsChanged(); RefreshAutoFrameHint(); };
            autoPanel.Resize += (sender, args) => frameHint.Width = Math.Max(340, autoPanel.ClientSize.Width - 36);
            autoPanel.Controls.Add(frameHint); autoPanel.Controls.Add(autoFrames);
            RefreshAutoFrameHint();
            layout.Controls.Add(autoPanel, 0, 1);
            var cards = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = background };
            var header = new Panel { Dock = DockStyle.Top, Height = 158, BackColor = background };
            var headerTitle = new Label { Left = 4, Top = 4, Width = 560, Height = 23, Text = "Сопоставьте рамки и источники OBS", Font = new Font(Font, FontStyle.Bold), ForeColor = text };
            var subtitle = new Label { Left = 4, Top = 29, Width = 720, Height = 38, Text = "Сцена — та, где уже лежит камера, игра или гость. Если у вас одна сцена, выбирайте её в каждой карточке, а источники — разные.", ForeColor = muted };
            // The summary label is placed on the right by the header's resize handler.
            // RefreshFrameCards and SaveBinding fill in its text.
            frameSummary = new Label { Top = 7, Width = 220, Height = 22, TextAlign = ContentAlignment.TopRight, ForeColor = muted };
            var filterLabel = new Label { Left = 4, Top = 77, Width = 135, Height = 22, Text = "Показывать рамки:", ForeColor = muted };
            frameActivityFilter = Combo();
            frameActivityFilter.SetBounds(142, 72, 270, 34);
            frameActivityFilter.Items.Add("Применённый макет");
            frameActivityFilter.Items.Add("Все полученные рамки");
            frameActivityFilter.SelectedIndex = 0;
            // Index 0 shows only frames of the active layout, index 1 shows all received frames.
            // The change is ignored while a rebuild is running.
            frameActivityFilter.SelectedIndexChanged += (sender, args) => { if (!rebuildingFrames) RefreshFrameCards(); };
            // The summary stays right-aligned but not further left than x 570, and the subtitle
            // narrows to leave room for it.
            header.Resize += (sender, args) => { frameSummary.Left = Math.Max(570, header.ClientSize.Width - frameSummary.Width - 4); subtitle.Width = Math.Max(380, header.ClientSize.Width - 240); };
            var refreshFrameSources = Button("Обновить сцены и источники OBS", false); refreshFrameSources.SetBounds(4, 114, 350, 36);
            refreshFrameSources.Click += async (sender, args) => await RefreshInventoryAsync(true);
            header.Controls.Add(refreshFrameSources); header.Controls.Add(frameActivityFilter); header.Controls.Add(filterLabel); header.Controls.Add(frameSummary); header.Controls.Add(subtitle); header.Controls.Add(headerTitle);
            // A top-down flow without wrapping. The flow panel does not stretch its children, so
            // ResizeFrameCards sets each card's width from this panel's width.
            frameCards = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, AutoScroll = false, BackColor = background, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 0, 5, 8) };
            frameCards.Resize += (sender, args) => ResizeFrameCards();
            // Both children are docked Top, and the control added last is docked first, so the
            // header sits above the card list.
            cards.Controls.Add(frameCards); cards.Controls.Add(header);
            layout.Controls.Add(cards, 0, 2);
            var actionsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0), BackColor = background };
            var applyAllowed = Button("Применить разрешённые авторамки", true); applyAllowed.Width = 275;
            // These action ids are passed unchanged to bridge.RunActionAsync, and the result or
            // error is shown in a dialog.
            applyAllowed.Click += async (sender, args) => await RunManualActionAsync("apply-frame-layout");
            var restore = Button("Вернуть исходное расположение", false); restore.Width = 245;
            restore.Click += async (sender, args) => await RunManualActionAsync("restore-frame-layout");
            actionsPanel.Controls.Add(applyAllowed); actionsPanel.Controls.Add(restore);
            layout.Controls.Add(actionsPanel, 0, 3);
            page.Controls.Add(layout);
            // The table keeps at least 760 pixels of width. The cards are resized with it.
            page.Resize += (sender, args) => { layout.Width = Math.Max(760, page.ClientSize.Width - 24); ResizeFrameCards(); };
            return page;
        }

        /// <summary>
        /// Builds the now-playing page with fixed positions. The application list comes from
        /// bridge.NowPlaying. A two-second timer polls the current report only while the page is
        /// visible, and it is disposed when the form is closed.
        /// </summary>
        private Panel BuildMusicPage()
        {
            var page = Page();
            page.AutoScroll = true;
            var title = new Label { Left = 24, Top = 22, Width = 760, Height = 34, Text = "Что играет на ПК", Font = new Font(Font.FontFamily, 16F, FontStyle.Bold), ForeColor = text };
            var hint = new Label { Left = 24, Top = 66, Width = 760, Height = 80, ForeColor = muted, Text = "Bridge показывает название и исполнителя из системных медиакнопок Windows. Подойдут приложения, которые передают эти сведения Windows. Звук не захватывается и файлы не загружаются. Для заказов и воспроизведения по ссылке используйте панель музыки в Студии." };
            var enabled = new ReadableCheckBox { Left = 24, Top = 155, Width = 760, Height = 34, Text = "Передавать название текущего трека в мой оверлей", Checked = config.NowPlayingEnabled, ForeColor = text, BackColor = background, UseVisualStyleBackColor = false };
            var apps = Combo(); apps.SetBounds(24, 214, 560, 34);
            var refresh = Button("Обновить приложения", false); refresh.SetBounds(598, 213, 192, 36);
            // Rebuilds the list with the automatic entry first. A saved application that is not
            // currently reported is appended, so the saved choice stays selected. An empty saved
            // value selects the automatic entry at index 0.
            Action refreshApps = () => { string selected = config.NowPlayingApp; apps.Items.Clear(); apps.Items.Add("Автоматически: активное приложение"); foreach (string app in bridge.NowPlaying.Applications()) apps.Items.Add(app); if (selected.Length > 0 && !apps.Items.Contains(selected)) apps.Items.Add(selected); apps.SelectedIndex = selected.Length == 0 ? 0 : apps.Items.IndexOf(selected); };
            refreshApps();
            // Index 0, or no selection, is saved as an empty string, which the rebuild above reads
            // back as the automatic choice.
            apps.SelectedIndexChanged += (sender, args) => { config.NowPlayingApp = apps.SelectedIndex <= 0 ? "" : Convert.ToString(apps.SelectedItem); ConfigStore.Save(config); };
            enabled.CheckedChanged += (sender, args) => { config.NowPlayingEnabled = enabled.Checked; ConfigStore.Save(config); };
            refresh.Click += (sender, args) => refreshApps();
            var status = new Label { Left = 24, Top = 274, Width = 760, Height = 80, Text = "Ожидаем музыку", ForeColor = text, Font = new Font(Font, FontStyle.Bold) };
            var steps = new Label { Left = 24, Top = 368, Width = 760, Height = 100, ForeColor = muted, Text = "В Студии → «Музыка и видео на стриме» выберите источник «Что играет на ПК». В редакторе включите карточку «Сейчас играет» или текущий трек в существующей бегущей строке и нажмите «Применить в OBS». Для звука оставьте обычный захват приложения в OBS." };
            var open = Button("Открыть музыку в Студии", true); open.SetBounds(24, 484, 280, 40); open.Click += (sender, args) => Program.OpenUrl(config.ServiceBaseUrl + "/control#media-panel");
            var timer = new System.Windows.Forms.Timer { Interval = 2000 };
            // Shows title, artist and message from the report on three lines, each defaulting to
            // an empty string. The report is not read while the page is hidden.
            timer.Tick += (sender, args) => { if (!page.Visible) return; var now = bridge.NowPlaying.Report(); status.Text = JsonUtil.String(now, "title", "") + "\r\n" + JsonUtil.String(now, "artist", "") + "\r\n" + JsonUtil.String(now, "message", ""); };
            timer.Start(); FormClosed += (sender, args) => timer.Dispose();
            page.Controls.AddRange(new Control[] { title, hint, enabled, apps, refresh, status, steps, open });
            page.Resize += (sender, args) => { int width = Math.Max(600, page.ClientSize.Width - 48); hint.Width = width; status.Width = width; steps.Width = width; };
            return page;
        }

        /// <summary>
        /// Builds the settings page as six fixed-height rows: OBS connection, start with Windows,
        /// updates, local pairing, overlay diagnostics, and the footer buttons. The table keeps at
        /// least 760 pixels of width as the page resizes.
        /// </summary>
        private Panel BuildSettingsPage()
        {
            var page = Page(); page.AutoScroll = true;
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 6, Padding = new Padding(8, 4, 8, 12) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 184)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            var connection = new Panel { Dock = DockStyle.Fill, BackColor = panel, Padding = new Padding(18), Margin = new Padding(0, 0, 0, 8) };
            var connectionTitle = new Label { Left = 18, Top = 13, Width = 520, Height = 25, Text = "Подключение к OBS на этом компьютере", Font = new Font(Font, FontStyle.Bold), ForeColor = text };
            var copy = new Label { Left = 18, Top = 39, Width = 900, Height = 36, Text = "В OBS откройте Сервис → Настройки сервера WebSocket и включите сервер. Используйте адрес 127.0.0.1 и порт 4455: IP и QR-код из окна OBS для Bridge не нужны.", ForeColor = muted };
            var urlLabel = new Label { Left = 18, Top = 82, Width = 240, Height = 18, Text = "Локальный адрес OBS", ForeColor = muted };
            var passwordLabel = new Label { Left = 288, Top = 82, Width = 250, Height = 18, Text = "Пароль из настроек OBS", ForeColor = muted };
            obsUrl = Input(); obsUrl.Text = config.ObsWebSocketUrl; obsUrl.SetBounds(18, 103, 260, 34);
            // The password is masked. The placeholder goes through TextBoxCompatibility because
            // PlaceholderText is not available on every WinForms target.
            obsPassword = Input(); obsPassword.Text = config.ObsPassword; obsPassword.UseSystemPasswordChar = true; obsPassword.SetBounds(288, 103, 250, 34);
            TextBoxCompatibility.PlaceholderTextCompat(obsPassword, "Пароль OBS WebSocket");
            connectObs = Button("Подключить OBS", true); connectObs.SetBounds(550, 102, 160, 36);
            // Connect reads the address and password from these boxes at click time. Nothing is
            // applied while typing.
            connectObs.Click += async (sender, args) => await ConnectObsAsync();
            var refresh = Button("Обновить источники", false); refresh.SetBounds(720, 102, 170, 36);
            // Refreshing from this page shows errors in a dialog, including the hint when OBS is
            // not connected.
            refresh.Click += async (sender, args) => await RefreshInventoryAsync(true);
            settingsObsState = new Label { Left = 18, Top = 145, Width = 860, Height = 24, Text = "OBS ещё не подключён", ForeColor = muted };
            connection.Resize += (sender, args) => { copy.Width = Math.Max(400, connection.ClientSize.Width - 36); settingsObsState.Width = Math.Max(320, connection.ClientSize.Width - 36); };
            connection.Controls.Add(settingsObsState); connection.Controls.Add(refresh); connection.Controls.Add(connectObs); connection.Controls.Add(obsPassword); connection.Controls.Add(obsUrl); connection.Controls.Add(passwordLabel); connection.Controls.Add(urlLabel); connection.Controls.Add(copy); connection.Controls.Add(connectionTitle);
            layout.Controls.Add(connection, 0, 0);

            var auto = SettingsPanel("Запуск с Windows", "Bridge может стартовать свёрнутым в трей вместе с системой.");
            autostart = new ReadableCheckBox { Text = "Запускать автоматически", Checked = config.StartWithWindows, AutoSize = true, Left = 20, Top = 65, BackColor = panel, ForeColor = text, UseVisualStyleBackColor = false };
            autostart.CheckedChanged += (sender, args) => { config.StartWithWindows = autostart.Checked; ConfigStore.Save(config); };
            auto.Controls.Add(autostart); layout.Controls.Add(auto, 0, 1);

            var updatesPanel = SettingsPanel("Обновления Bridge", "Проверяем файл по размеру и SHA-256. Настройки и подключение сохраняются после обновления.");
            updateMode = Combo(); updateMode.SetBounds(20, 65, 310, 34);
            updateMode.Items.AddRange(new object[] { "Сообщать о новых версиях", "Устанавливать автоматически", "Проверять только вручную" });
            // Config "automatic" maps to index 1, "manual" to index 2, and any other value to
            // index 0. The change handler saves "automatic", "manual" or "notify".
            updateMode.SelectedIndex = config.UpdateMode == "automatic" ? 1 : config.UpdateMode == "manual" ? 2 : 0;
            updateMode.SelectedIndexChanged += (sender, args) => { config.UpdateMode = updateMode.SelectedIndex == 1 ? "automatic" : updateMode.SelectedIndex == 2 ? "manual" : "notify"; ConfigStore.Save(config); };
            var check = Button("Проверить сейчас", false); check.SetBounds(345, 64, 170, 36);
            // A manual check also reports that the installed version is current, which the check
            // with showCurrent false does not do.
            check.Click += async (sender, args) => await CheckUpdatesAsync(true);
            updatesPanel.Controls.Add(check); updatesPanel.Controls.Add(updateMode); layout.Controls.Add(updatesPanel, 0, 2);

            var privacy = SettingsPanel("Подключение и безопасность", "Токен кабинета и пароль OBS защищены средствами текущей учётной записи Windows.");
            var forget = Button("Забыть подключение на этом ПК", false); forget.SetBounds(20, 65, 270, 34);
            // The local pairing is removed only after the user confirms with Yes. No other state
            // on this form is changed by the click.
            forget.Click += (sender, args) => { if (MessageBox.Show("Удалить локальный токен? Устройство останется в списке Студии, пока вы не отключите его там.", "Забыть подключение", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) bridge.ForgetLocalPairing(); };
            privacy.Controls.Add(forget); layout.Controls.Add(privacy, 0, 3);

            var diagnostics = SettingsPanel("Диагностика оверлея", "Перезапускайте оверлей только если он завис, стал пустым или не подхватил обновление сайта.");
            var restart = Button("Перезапустить оверлей в OBS", false); restart.SetBounds(20, 65, 250, 34);
            restart.Click += async (sender, args) => await RunManualActionAsync("refresh-widget");
            diagnostics.Controls.Add(restart); layout.Controls.Add(diagnostics, 0, 4);

            var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 18, 0, 0), BackColor = background };
            var help = Button("Открыть справку", true); help.Width = 180;
            help.Click += (sender, args) => Program.OpenUrl("https://vendor.example/help#bridge");
            var report = Button("Сообщить о проблеме", false); report.Width = 200;
            report.Click += (sender, args) => Program.OpenUrl("https://studio.vendor.example/?feedback=bug");
            var exit = Button("Полностью выйти", false); exit.Width = 160;
            // The exit button only raises ExitRequested; nothing happens if no handler is
            // attached.
            exit.Click += (sender, args) => ExitRequested?.Invoke();
            footer.Controls.Add(help); footer.Controls.Add(report); footer.Controls.Add(exit); layout.Controls.Add(footer, 0, 5);
            page.Controls.Add(layout);
            page.Resize += (sender, args) => layout.Width = Math.Max(760, page.ClientSize.Width - 24);
            return page;
        }

        /// <summary>
        /// The root table holds the header (72 px), the update strip (44 px), the navigation row
        /// (54 px), and the content area that takes the rest. All six pages are built up front and
        /// stacked in contentHost, and ShowPage("status") makes the status page the only visible
        /// one.
        /// </summary>
        private Control BuildRoot()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(18), BackColor = background };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(BuildHeader(), 0, 0);
            var updateStrip = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(51, 30, 18), Padding = new Padding(12, 6, 8, 6) };
            updateBanner = new Label { Dock = DockStyle.Fill, Text = "Установлена версия " + Program.Version, TextAlign = ContentAlignment.MiddleLeft, ForeColor = muted };
            // Docked Right and added after the Fill-docked banner, so it is laid out first and the
            // banner fills the rest. It stays hidden until ShowAvailableUpdate reports a newer
            // version.
            installUpdate = Button("Установить обновление", true); installUpdate.Dock = DockStyle.Right; installUpdate.Width = 190; installUpdate.Visible = false;
            installUpdate.Click += async (sender, args) => await InstallAvailableUpdateAsync();
            updateStrip.Controls.Add(updateBanner); updateStrip.Controls.Add(installUpdate);
            root.Controls.Add(updateStrip, 0, 1);
            root.Controls.Add(BuildNavigation(), 0, 2);
            contentHost = new Panel { Dock = DockStyle.Fill, BackColor = background, Padding = new Padding(0, 6, 0, 0) };
            // Each page is stored under the key the navigation buttons use.
            pages["status"] = BuildStatusPage(); pages["frames"] = BuildObsPage(); pages["settings"] = BuildSettingsPage(); pages["captions"] = BuildCaptionsPage(); pages["avatar"] = BuildAvatarPage(); pages["music"] = BuildMusicPage();
            foreach (var page in pages.Values) contentHost.Controls.Add(page);
            root.Controls.Add(contentHost, 0, 3);
            ShowPage("status");
            return root;
        }

        /// <summary>
        /// The header shows the logo from Bridge.png in the application folder when that file
        /// exists, the title and subtitle, and a help button kept at the right edge by the resize
        /// handler.
        /// </summary>
        private Control BuildHeader()
        {
            var header = new Panel { Dock = DockStyle.Fill, BackColor = background };
            var logo = new PictureBox { Width = 46, Height = 46, Left = 4, Top = 9, SizeMode = PictureBoxSizeMode.Zoom };
            string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bridge.png");
            if (File.Exists(logoPath)) logo.Image = Image.FromFile(logoPath);
            var title = new Label { AutoSize = true, Left = 62, Top = 8, Text = "ZALTETRA", Font = new Font("Segoe UI", 14F, FontStyle.Bold), ForeColor = text };
            var subtitle = new Label { AutoSize = true, Left = 64, Top = 39, Text = "Связывает Студию с OBS на этом компьютере", ForeColor = muted };
            var help = Button("Справка", false);
            help.Width = 110; help.Height = 36; help.Top = 16;
            help.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            help.Click += (sender, args) => Program.OpenUrl("https://vendor.example/help#bridge");
            header.Resize += (sender, args) => help.Left = header.ClientSize.Width - help.Width - 4;
            header.Controls.Add(logo); header.Controls.Add(title); header.Controls.Add(subtitle); header.Controls.Add(help);
            return header;
        }

        private Control BuildNavigation()
        {
            var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = background, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 8, 0, 4) };
            AddNavigationButton(nav, "status", "Состояние");
            AddNavigationButton(nav, "frames", "Рамки и камера");
            AddNavigationButton(nav, "captions", "Субтитры");
            AddNavigationButton(nav, "avatar", "Аватар · бета");
            AddNavigationButton(nav, "music", "Музыка");
            AddNavigationButton(nav, "settings", "Настройки");
            // The six buttons share the row equally. For example, a client width of 1000 gives
            // (1000 - 8) / 6 - 8 = 157 pixels per button, and each button is at least 110 pixels
            // wide.
            nav.Resize += (sender, args) => { foreach (Control item in nav.Controls) item.Width = Math.Max(110, (nav.ClientSize.Width - 8) / 6 - 8); };
            return nav;
        }

        /// <summary>
        /// Creates one navigation button, registers it under the page key and adds it to the row.
        /// The key is also stored in Tag.
        /// </summary>
        private void AddNavigationButton(FlowLayoutPanel nav, string key, string title)
        {
            var button = Button(title, false);
            button.Width = 165; button.Height = 40; button.Margin = new Padding(0, 0, 8, 0); button.Tag = key;
            button.Click += (sender, args) => ShowPage(key);
            navigation[key] = button;
            nav.Controls.Add(button);
        }

        /// <summary>
        /// Shows only the page with the given key and brings it to the front. Its navigation button
        /// gets the strong background, white text and orange border. An unknown key hides every
        /// page and highlights no button.
        /// </summary>
        private void ShowPage(string key)
        {
            foreach (var item in pages)
            {
                item.Value.Visible = item.Key == key;
                if (item.Key == key) item.Value.BringToFront();
            }
            foreach (var item in navigation)
            {
                bool active = item.Key == key;
                item.Value.BackColor = active ? panelStrong : panel;
                item.Value.ForeColor = active ? Color.White : muted;
                item.Value.FlatAppearance.BorderColor = active ? orange : border;
            }
        }

        /// <summary>
        /// Builds the status page: an overall state block, three status cards, the pairing panel, a
        /// short explanation block, and a tray hint that fills the rest.
        /// </summary>
        private Panel BuildStatusPage()
        {
            var page = Page();
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(8, 4, 8, 0) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));
            // The pairing row is kept in a field so RefreshStatus can collapse it to 0 once the
            // device is paired and restore 144 pixels when it is not.
            pairingRow = new RowStyle(SizeType.Absolute, bridge.IsPaired ? 0 : 144);
            layout.RowStyles.Add(pairingRow);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 122));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var overall = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(31, 24, 37), Padding = new Padding(18), Margin = new Padding(0, 0, 0, 8) };
            overallState = new Label { Left = 18, Top = 13, Width = 460, Height = 28, Text = "Проверяем подключение…", Font = new Font("Segoe UI", 14F, FontStyle.Bold), ForeColor = orange };
            overallMessage = new Label { Left = 18, Top = 45, Width = 870, Height = 24, Text = "Bridge проверяет связь со Студией и OBS на этом компьютере.", ForeColor = muted };
            overall.Resize += (sender, args) => overallMessage.Width = Math.Max(300, overall.ClientSize.Width - 36);
            overall.Controls.Add(overallMessage); overall.Controls.Add(overallState); layout.Controls.Add(overall, 0, 0);

            var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(0, 0, 0, 8) };
            // The three cards split the width into thirds. The last column takes the leftover
            // hundredth so the percentages add up to 100.
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F)); cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F)); cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
            cards.Controls.Add(StatusCard("Сайт и кабинет", out serviceState, out serviceMessage), 0, 0);
            cards.Controls.Add(StatusCard("OBS Studio", out obsState, out obsMessage), 1, 0);
            cards.Controls.Add(StatusCard("Авторазмещение рамок", out sourceState, out sourceMessage), 2, 0);
            layout.Controls.Add(cards, 0, 1);

            pairingPanel = new Panel { Dock = DockStyle.Fill, BackColor = panel, Padding = new Padding(18), Margin = new Padding(0, 0, 0, 8) };
            var first = new Label { Left = 18, Top = 15, Width = 460, Height = 25, Text = "1. Подключите Bridge к своему кабинету", Font = new Font(Font, FontStyle.Bold), ForeColor = text };
            var pairingCopy = new Label { Left = 18, Top = 43, Width = 820, Height = 35, Text = "Студия → Подключения → Подключить устройство. Введите одноразовый код ниже — пароль сайта сюда не нужен.", ForeColor = muted };
            // Input is forced to upper case. MaxLength 7 allows six characters plus the dash that
            // FormatPairingCode inserts.
            pairingCode = Input(); pairingCode.SetBounds(18, 88, 190, 34); pairingCode.Font = new Font("Consolas", 15F, FontStyle.Bold); pairingCode.CharacterCasing = CharacterCasing.Upper; pairingCode.MaxLength = 7; pairingCode.TextChanged += FormatPairingCode;
            pairButton = Button("Подключить", true); pairButton.SetBounds(222, 87, 150, 36);
            pairButton.Click += async (sender, args) => await PairAsync();
            pairingPanel.Resize += (sender, args) => pairingCopy.Width = Math.Max(320, pairingPanel.ClientSize.Width - 36);
            pairingPanel.Controls.Add(pairButton); pairingPanel.Controls.Add(pairingCode); pairingPanel.Controls.Add(pairingCopy); pairingPanel.Controls.Add(first); layout.Controls.Add(pairingPanel, 0, 2);

            var purpose = new Panel { Dock = DockStyle.Fill, BackColor = panel, Padding = new Padding(18), Margin = new Padding(0, 0, 0, 8) };
            var action = new Label { Left = 18, Top = 14, Width = 600, Height = 24, Text = "Что делает Bridge", Font = new Font(Font, FontStyle.Bold), ForeColor = text };
            var purposeCopy = new Label { Left = 18, Top = 40, Width = 880, Height = 38, Text = "Bridge размещает источники OBS внутри рамок и распознаёт речь для субтитров на этом ПК. Активности, платежи, бегущая строка и QR работают без Bridge. Применяйте макет в редакторе сцены.", ForeColor = muted };
            var configureFrames = Button("Настроить рамки", false); configureFrames.SetBounds(18, 79, 180, 34);
            configureFrames.Click += (sender, args) => ShowPage("frames");
            purpose.Resize += (sender, args) => purposeCopy.Width = Math.Max(320, purpose.ClientSize.Width - 36);
            purpose.Controls.Add(configureFrames); purpose.Controls.Add(purposeCopy); purpose.Controls.Add(action); layout.Controls.Add(purpose, 0, 3);

            var tray = new Label { Dock = DockStyle.Fill, Padding = new Padding(8, 14, 8, 0), ForeColor = muted, Text = "Окно можно закрыть: Bridge продолжит работать в трее. Полный выход — через меню значка рядом с часами." };
            layout.Controls.Add(tray, 0, 4);
            page.Controls.Add(layout);
            return page;
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cases them, cuts them to six, and inserts a dash
        /// after the third. Example: typing "abc12" gives "ABC-12". Setting Text raises TextChanged
        /// again; the second pass finds the text already formatted and returns, which ends the
        /// recursion.
        /// </summary>
        private void FormatPairingCode(object sender, EventArgs args)
        {
            int caret = pairingCode.SelectionStart;
            string letters = "";
            foreach (char character in pairingCode.Text.ToUpperInvariant())
                if (char.IsLetterOrDigit(character))
                    letters += character;
            if (letters.Length > 6)
                letters = letters.Substring(0, 6);
            string formatted = letters.Length > 3 ? letters.Substring(0, 3) + "-" + letters.Substring(3) : letters;
            if (formatted == pairingCode.Text)
                return;
            pairingCode.Text = formatted;
            // The caret moves one past its previous position and stops at the end of the text.
            // Example: with "ABC" and the caret at 3, typing "d" gives the caret 4 and the text
            // "ABC-D", so the caret lands at 5, after the D.
            pairingCode.SelectionStart = Math.Min(formatted.Length, caret + 1);
        }

        /// <summary>
        /// Sends the code as typed, including the dash, to bridge.PairAsync and reports success or
        /// the error message in a dialog. The button is re-enabled in every case.
        /// </summary>
        private async Task PairAsync()
        {
            pairButton.Enabled = false;
            try { await bridge.PairAsync(pairingCode.Text); MessageBox.Show("Bridge подключён. Кабинет видит это устройство.", "CalnoTo", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception error) { MessageBox.Show(error.Message, "Не удалось подключить Bridge", MessageBoxButtons.OK, MessageBoxIcon.Hand); }
            finally { pairButton.Enabled = true; }
        }

        /// <summary>
        /// Applies the address and password to the bridge first, then connects and copies the
        /// returned OBS state to the status-page card, the settings label and the overall message.
        /// On success it loads the scene inventory without error dialogs. On failure the same
        /// labels turn red with the error text.
        /// </summary>
        private async Task ConnectObsAsync()
        {
            connectObs.Enabled = false;
            obsConnectionState.Text = "Подключаем OBS…"; obsConnectionState.ForeColor = orange;
            try
            {
                bridge.ConfigureObs(obsUrl.Text, obsPassword.Text);
                ObsStatus status = await bridge.ConnectObsAsync();
                obsState.Text = status.State == "connected" ? "Подключён" : status.Message;
                obsState.ForeColor = status.State == "connected" ? green : red;
                obsMessage.Text = status.State == "connected" ? "OBS " + status.Version + " · сцена «" + status.CurrentScene + "»" : status.Message;
                settingsObsState.Text = status.State == "connected" ? "Подключено: OBS " + status.Version + " · текущая сцена «" + status.CurrentScene + "»" : status.Message;
                overallMessage.Text = status.State == "connected" ? (status.WidgetSource.Length == 0 ? "OBS подключён. Рамки можно сопоставить с камерой, игрой или гостем." : "OBS и Browser Source найдены. Выберите сцену и источник для каждой нужной рамки.") : status.Message;
                connectObs.Text = "Переподключить";
                // Inventory errors at this point are only logged, because the connection itself
                // has already been reported.
                await RefreshInventoryAsync(false);
            }
            catch (Exception error)
            {
                obsConnectionState.Text = "Не подключён"; obsConnectionState.ForeColor = red;
                obsState.Text = "Проверьте настройки"; obsState.ForeColor = red; obsMessage.Text = error.Message;
                settingsObsState.Text = error.Message; settingsObsState.ForeColor = red;
            }
            finally { connectObs.Enabled = true; }
        }

        /// <summary>
        /// Loads the OBS scene inventory and rebuilds the frame cards with it. With showErrors, a
        /// disconnected OBS produces an information dialog and no request, and failures are shown
        /// in a dialog. Without it, the request is still tried and failures are only logged.
        /// </summary>
        private async Task RefreshInventoryAsync(bool showErrors)
        {
            var status = bridge.GetStatus();
            if (status.Obs.State != "connected" && showErrors)
            {
                MessageBox.Show("Сначала подключите Bridge к OBS. Список сцен не может прийти напрямую из вашего сайта.", "OBS не подключён", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The inventory is replaced only after a successful load, so a failed refresh keeps
            // the previous lists on the cards.
            try { inventory = await bridge.GetObsInventoryAsync(); RefreshFrameCards(); }
            catch (Exception error)
            {
                if (showErrors) MessageBox.Show(error.Message, "Не удалось обновить источники OBS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else Log.Write("Инвентарь OBS: " + error.Message);
            }
        }

        /// <summary>
        /// Runs a named bridge action and shows its result message, or the error in a dialog.
        /// </summary>
        private async Task RunManualActionAsync(string actionId)
        {
            try { string message = await bridge.RunActionAsync(actionId); MessageBox.Show(message, "ZalteTra", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception error) { MessageBox.Show(error.Message, "Команда не выполнена", MessageBoxButtons.OK, MessageBoxIcon.Hand); }
        }

        /// <summary>
        /// Applies one frame on demand. A camera frame first opens the framing dialog on a fresh
        /// OBS snapshot; its choices are stored in the binding, and Cancel changes nothing.
        /// </summary>
        private async Task ApplySingleFrameAsync(FrameCardContext context)
        {
            try
            {
                if (context.Frame.Camera)
                {
                    using (var preview = await bridge.GetCameraPreviewAsync(context.Binding))
                    using (var form = new CameraPreviewForm(context.Frame, context.Binding, preview))
                    {
                        // Any result other than OK returns before anything is saved or applied.
                        if (form.ShowDialog(this) != DialogResult.OK) return;
                        context.Binding.CameraFit = form.Fit; context.Binding.CameraZoom = form.Zoom; context.Binding.CameraPanX = form.PanX; context.Binding.CameraPanY = form.PanY; context.Binding.Enabled = form.Follow;
                        // The allow box follows the dialog's follow choice. The guard flag is
                        // raised around the change so the box's own handler does not save a second
                        // time, and the previous flag value is restored.
                        bool previous = rebuildingFrames; rebuildingFrames = true; context.Allow.Checked = form.Follow; rebuildingFrames = previous;
                        SaveBinding(context);
                    }
                }
                // Non-camera frames come straight here. Camera frames reach this line only after
                // the dialog was confirmed and its values saved.
                string result = await bridge.ApplyFrameAsync(context.Frame.ActivityId, context.Frame.Id);
                MessageBox.Show(result, "ZalteTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "Рамка не преобразована", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Both bridge events may arrive from any thread, so they are routed through SafeUi. The
        /// new frame list is stored and the cards are rebuilt on the UI thread.
        /// </summary>
        private void OnStatusChanged(BridgeStatus value) { SafeUi(() => RefreshStatus(value)); }
        private void OnFramesChanged(List<FrameDescriptor> value) { SafeUi(() => { frames = value; RefreshFrameCards(); }); }

        /// <summary>
        /// Maps a bridge status to every status label. The overall state is ready when both service
        /// and OBS are connected, waiting for OBS when only the service is connected, and
        /// reconnecting or unpaired otherwise. It also collapses the pairing panel once paired and
        /// starts one silent inventory load when OBS is connected but no scenes are known yet.
        /// </summary>
        private void RefreshStatus(BridgeStatus value)
        {
            bool serviceConnected = value.ServiceState == "connected";
            bool serviceFailed = value.ServiceState == "error";
            bool obsReady = value.Obs.State == "connected";
            bool widgetReady = obsReady && !string.IsNullOrEmpty(value.Obs.WidgetSource);
            if (serviceConnected && obsReady)
            {
                overallState.Text = "Всё подключено — Bridge готов";
                overallState.ForeColor = green;
                // The overall message also reports whether an overlay browser source was found and
                // whether automatic frame placement is switched on.
                overallMessage.Text = widgetReady ? "Bridge видит OBS и Browser Source. Авторазмещение рамок " + (config.AutoFrameSyncEnabled ? "включено." : "выключено и ничего само не двигает.") : "Bridge видит OBS. Browser Source пока не найден, но рамки можно сопоставить с камерой, игрой или гостем.";
            }
            else if (serviceConnected)
            {
                overallState.Text = "Кабинет подключён, осталось подключить OBS";
                overallState.ForeColor = orange;
                overallMessage.Text = "Откройте «Настройки» и подключите локальный сервер WebSocket OBS.";
            }
            else
            {
                overallState.Text = bridge.IsPaired ? "Восстанавливаем связь с кабинетом" : "Bridge ещё не подключён";
                overallState.ForeColor = serviceFailed ? red : orange;
                overallMessage.Text = value.ServiceMessage;
            }

            serviceState.Text = serviceConnected ? "Подключён" : (serviceFailed ? "Нет связи" : (bridge.IsPaired ? "Подключаемся" : "Не подключён"));
            serviceState.ForeColor = serviceConnected ? green : (serviceFailed ? red : orange);
            serviceMessage.Text = serviceConnected ? (string.IsNullOrEmpty(value.LastSyncAt) ? "Ожидаем команды" : "Последний обмен: " + value.LastSyncAt) : value.ServiceMessage;
            obsState.Text = obsReady ? "Подключён" : (value.Obs.State == "error" ? "Ошибка" : "Не подключён");
            obsState.ForeColor = obsReady ? green : (value.Obs.State == "error" ? red : muted);
            obsMessage.Text = obsReady ? "OBS " + value.Obs.Version + " · сцена «" + value.Obs.CurrentScene + "»" : value.Obs.Message;
            int auto = 0;
            // Counts saved bindings that are enabled and have both a scene and a source. Every
            // binding in the config is counted here, while SaveBinding counts only the cards
            // currently shown.
            foreach (var binding in config.FrameBindings) if (binding.Enabled && !string.IsNullOrWhiteSpace(binding.SceneName) && !string.IsNullOrWhiteSpace(binding.SourceName)) auto++;
            sourceState.Text = config.AutoFrameSyncEnabled ? "Включено" : "Выключено";
            sourceState.ForeColor = config.AutoFrameSyncEnabled ? orange : muted;
            sourceMessage.Text = config.AutoFrameSyncEnabled ? auto + " рамок разрешено для автоматики" : "Ничего не перемещается автоматически";

            pairingPanel.Visible = !bridge.IsPaired;
            // Hiding the panel alone would leave an empty 144-pixel gap, so the row height is
            // collapsed as well.
            pairingRow.Height = bridge.IsPaired ? 0 : 144;
            connectObs.Text = obsReady ? "Переподключить" : "Подключить OBS";
            obsConnectionState.Text = obsReady ? "OBS подключён" + (widgetReady ? " · оверлей найден" : " · оверлей не найден") : "OBS не подключён";
            obsConnectionState.ForeColor = obsReady && widgetReady ? green : (obsReady ? orange : (value.Obs.State == "error" ? red : muted));
            obsConnectionHint.Text = obsReady ? "Текущая сцена: «" + value.Obs.CurrentScene + "». Для рамки можно выбрать любую сцену, где находится нужный источник." : "Откройте «Настройки», включите сервер WebSocket в OBS и укажите тот же пароль.";
            if (settingsObsState != null)
            {
                settingsObsState.Text = obsReady ? "Подключено: OBS " + value.Obs.Version + " · текущая сцена «" + value.Obs.CurrentScene + "»" : value.Obs.Message;
                settingsObsState.ForeColor = obsReady ? green : (value.Obs.State == "error" ? red : muted);
            }
            // Without inventoryLoading, every status event arriving during a slow load would start
            // another load.
            if (obsReady && inventory.Scenes.Count == 0 && !inventoryLoading) StartInventoryRefresh();
        }

        /// <summary>
        /// Wraps the silent inventory load so inventoryLoading is reset even if the load throws,
        /// allowing a later status update to try again.
        /// </summary>
        private async void StartInventoryRefresh()
        {
            inventoryLoading = true;
            try { await RefreshInventoryAsync(false); }
            finally { inventoryLoading = false; }
        }

        /// <summary>
        /// In automatic mode the hint turns orange and explains that only frames with placement
        /// allowed are moved. Otherwise it is muted and says that nothing moves on its own.
        /// </summary>
        private void RefreshAutoFrameHint()
        {
            // Text for the automatic mode versus the mode where only the manual per-card button
            // moves sources.
            frameHint.Text = config.AutoFrameSyncEnabled ? "Общий доступ включён. Bridge двигает только рамки, где ниже отдельно разрешено авторазмещение, и только после применения изменённого макета." : "Безопасный режим: Bridge ничего не двигает сам. Кнопка «Разместить и проверить» в карточке всё равно работает вручную.";
            frameHint.ForeColor = config.AutoFrameSyncEnabled ? orange : muted;
        }

        /// <summary>
        /// Discards every card and rebuilds them from frames, the filter and the current inventory.
        /// The guard flag is held for the whole rebuild, layout is suspended meanwhile, and the
        /// cards get their final widths before their states are computed.
        /// </summary>
        private void RefreshFrameCards()
        {
            if (frameCards == null) return;
            rebuildingFrames = true;
            frameCards.SuspendLayout();
            // The old cards and the fonts set on their controls are released, not only removed.
            var removed = new List<Control>();
            foreach (Control old in frameCards.Controls) removed.Add(old);
            frameCards.Controls.Clear();
            // Child controls carry their own Font objects, created by Button and by the bold title
            // labels, so each card's child fonts are disposed. Fonts equal to the card's own font
            // are skipped, so a font the card shares is not released.
            foreach (Control old in removed) { foreach (Control item in old.Controls) if (item.Font != old.Font) item.Font.Dispose(); old.Dispose(); }
            frameContexts.Clear();
            int allowed = 0;
            string lastActivity = null;
            // Index 1 of the filter shows every received frame. Otherwise only frames whose
            // activity is active are kept.
            bool showAll = frameActivityFilter != null && frameActivityFilter.SelectedIndex == 1;
            var visibleFrames = frames.FindAll(item => showAll || item.ActivityActive);
            foreach (var frame in visibleFrames)
            {
                // A header is inserted whenever the activity id differs from the previous frame's.
                // Frames of one activity share a header only when they are adjacent in the list.
                if (lastActivity != frame.ActivityId)
                {
                    frameCards.Controls.Add(BuildActivityHeader(frame));
                    lastActivity = frame.ActivityId;
                }
                // The card works on the binding object returned for this frame, so its handlers
                // change that object in place before the config is saved.
                var binding = config.EnsureBinding(frame);
                if (binding.Enabled && !string.IsNullOrWhiteSpace(binding.SceneName) && !string.IsNullOrWhiteSpace(binding.SourceName)) allowed++;
                frameCards.Controls.Add(BuildFrameCard(frame, binding));
            }
            // With no visible frames a single placeholder panel explains whether no frames were
            // received at all or whether only the active-layout filter hides them.
            if (visibleFrames.Count == 0)
            {
                var empty = new Panel { Height = 92, BackColor = panel, Margin = new Padding(0, 0, 0, 8) };
                empty.Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(18), Text = frames.Count == 0 ? "Рамки ещё не получены. Проверьте подключение к кабинету и сохраните дизайн в Студии." : "У применённого макета нет рамок. Добавьте их в редакторе сцены или выберите «Все полученные рамки».", ForeColor = muted });
                frameCards.Controls.Add(empty);
            }
            frameSummary.Text = visibleFrames.Count + " рамок · " + allowed + " для автоматики";
            // The flag is cleared before layout resumes, so selection changes after the rebuild
            // are handled as user edits.
            rebuildingFrames = false;
            frameCards.ResumeLayout();
            ResizeFrameCards();
            // Card states are set after ResizeFrameCards, once every context in frameContexts
            // belongs to a card that is on screen.
            foreach (var context in frameContexts) UpdateFrameCard(context);
        }

        private Panel BuildActivityHeader(FrameDescriptor frame)
        {
            var header = new Panel { Height = 42, BackColor = background, Margin = new Padding(0, 3, 0, 0), Tag = "activity-header" };
            header.Controls.Add(new Label { Left = 4, Top = 11, Width = 600, Height = 23, Text = frame.ActivityTitle + (frame.ActivityActive ? " · сейчас выбрана" : ""), Font = new Font(Font, FontStyle.Bold), ForeColor = frame.ActivityActive ? orange : text });
            return header;
        }

        /// <summary>
        /// Builds one 208-pixel card with the frame title, its overlay visibility, scene and source
        /// lists, the target rectangle, the allow box, the apply button and a state label. The
        /// lists are filled from the binding before their handlers are attached, so the initial
        /// selection is not saved back.
        /// </summary>
        private Panel BuildFrameCard(FrameDescriptor frame, FrameBinding binding)
        {
            var card = new Panel { Height = 208, BackColor = panel, Margin = new Padding(0, 0, 0, 10), Tag = "frame-card" };
            var title = new Label { Left = 18, Top = 12, Width = 500, Height = 24, Text = frame.Title, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = text };
            var frameState = new Label { Top = 14, Width = 180, Height = 22, TextAlign = ContentAlignment.TopRight, Text = frame.VisibleInOverlay ? "Рамка показана" : "Рамка скрыта", ForeColor = frame.VisibleInOverlay ? green : muted };
            var sceneLabel = new Label { Left = 18, Top = 49, Width = 260, Height = 18, Text = "Сцена, где находится источник", ForeColor = muted };
            var sourceLabel = new Label { Top = 49, Width = 260, Height = 18, Text = "Источник, который надо разместить", ForeColor = muted };
            var scene = Combo();
            var source = Combo();
            PopulateSceneCombo(scene, binding.SceneName);
            PopulateSourceCombo(source, binding.SceneName, binding.SourceName, binding.SceneItemId);
            // The target rectangle is shown rounded to whole pixels, for example X 100 · Y 50 ·
            // 640 × 360.
            var target = new Label { Left = 18, Top = 113, Width = 760, Height = 22, Text = "Куда поместить: X " + Math.Round(frame.X) + " · Y " + Math.Round(frame.Y) + " · " + Math.Round(frame.Width) + " × " + Math.Round(frame.Height), ForeColor = muted };
            // Camera frames get a different caption on the box and a different button text. The
            // box is bound to binding.Enabled in both cases.
            var allow = new ReadableCheckBox { Left = 18, Top = 145, Width = 510, Height = 38, Text = frame.Camera ? "Обновлять камеру после применения макета" : "Разрешить авторазмещение этой рамки", Checked = binding.Enabled, BackColor = panel, ForeColor = text, UseVisualStyleBackColor = false };
            var apply = Button(frame.Camera ? "Настроить кадр" : "Разместить и проверить", false); apply.Height = 34;
            var state = new Label { Left = 535, Top = 155, Width = 250, Height = 22, ForeColor = muted };
            var context = new FrameCardContext { Frame = frame, Binding = binding, Card = card, Scene = scene, Source = source, Allow = allow, Apply = apply, State = state, FrameState = frameState, SceneLabel = sceneLabel, SourceLabel = sourceLabel, Target = target };
            frameContexts.Add(context);
            scene.SelectedIndexChanged += (sender, args) => {
                if (rebuildingFrames) return;
                string selected = Convert.ToString(scene.SelectedItem ?? "");
                // Item ids belong to one scene, so changing the scene clears the saved source name
                // and sets the item id to -1 before the source list is rebuilt for the new scene.
                if (binding.SceneName != selected) { binding.SourceName = ""; binding.SceneItemId = -1; }
                binding.SceneName = selected;
                // The source list is refilled under the guard, so its selection change does not
                // save an intermediate empty source.
                PopulateSourceComboSafe(source, binding.SceneName, binding.SourceName, binding.SceneItemId);
                SaveBinding(context);
            };
            source.SelectedIndexChanged += (sender, args) => {
                if (rebuildingFrames) return;
                // The blank first entry is a string, so the cast gives null and the binding is
                // cleared to no source and item id -1.
                var choice = source.SelectedItem as ObsSourceChoice;
                binding.SourceName = choice == null ? "" : choice.Name;
                binding.SceneItemId = choice == null ? -1 : choice.Id;
                SaveBinding(context);
            };
            allow.CheckedChanged += (sender, args) => { if (rebuildingFrames) return; binding.Enabled = allow.Checked; SaveBinding(context); };
            apply.Click += async (sender, args) => await ApplySingleFrameAsync(context);
            card.Resize += (sender, args) => LayoutFrameCard(context);
            card.Controls.Add(apply); card.Controls.Add(state); card.Controls.Add(allow); card.Controls.Add(source); card.Controls.Add(scene); card.Controls.Add(target); card.Controls.Add(sourceLabel); card.Controls.Add(sceneLabel); card.Controls.Add(frameState); card.Controls.Add(title);
            LayoutFrameCard(context);
            return card;
        }

        /// <summary>
        /// Lays out one card for its current width, using at least 760 pixels. The two lists share
        /// the width left after the 170-pixel button and two 12-pixel gaps. Example at 760:
        /// available 724, each list (724 - 170 - 24) / 2 = 265, the second list at x 295, and the
        /// button at x 572, ending 18 pixels before the right edge.
        /// </summary>
        private void LayoutFrameCard(FrameCardContext context)
        {
            int width = Math.Max(760, context.Card.ClientSize.Width);
            int gap = 12, buttonWidth = 170, available = width - 36;
            int comboWidth = Math.Max(200, (available - buttonWidth - gap * 2) / 2);
            int x = 18, secondX = x + comboWidth + gap, buttonX = secondX + comboWidth + gap;
            context.SceneLabel.Left = x; context.SceneLabel.Width = comboWidth;
            context.SourceLabel.Left = secondX; context.SourceLabel.Width = comboWidth;
            context.Scene.SetBounds(x, 70, comboWidth, 34);
            context.Source.SetBounds(secondX, 70, comboWidth, 34);
            context.Apply.SetBounds(buttonX, 69, buttonWidth, 36);
            // The two right-side labels keep an 18-pixel right margin but never move left of x 540
            // and x 535.
            context.FrameState.Left = Math.Max(540, width - context.FrameState.Width - 18);
            context.State.Left = Math.Max(535, width - context.State.Width - 18);
            context.Target.Width = Math.Max(320, width - 36);
        }

        /// <summary>
        /// The first entry is blank and stands for no scene. A saved scene missing from the
        /// inventory is appended, so an existing binding still shows its name before OBS reports
        /// it. The saved scene is selected when present, otherwise the blank entry.
        /// </summary>
        private void PopulateSceneCombo(ComboBox combo, string current)
        {
            combo.Items.Clear(); combo.Items.Add("");
            foreach (string scene in inventory.Scenes) combo.Items.Add(scene);
            if (!string.IsNullOrWhiteSpace(current) && !combo.Items.Contains(current)) combo.Items.Add(current);
            combo.SelectedItem = combo.Items.Contains(current) ? current : "";
        }

        /// <summary>
        /// Lists the sources of the given scene after a blank entry and selects the saved one. A
        /// source matches when its name equals the saved name and either its item id equals the
        /// saved id, or no id is saved (below 0) and the source is not marked Duplicate.
        /// </summary>
        private void PopulateSourceCombo(ComboBox combo, string sceneName, string current, int itemId = -1)
        {
            combo.Items.Clear(); combo.Items.Add("");
            List<ObsSourceChoice> sources;
            object selected = "";
            if (!string.IsNullOrWhiteSpace(sceneName) && inventory.ItemsByScene.TryGetValue(sceneName, out sources))
            {
                foreach (var source in sources)
                {
                    combo.Items.Add(source);
                    if (source.Name == current && (itemId == source.Id || (itemId < 0 && !source.Duplicate))) selected = source;
                }
            }
            // The selection is still the initial string only when nothing matched. A saved source
            // is then kept visible by adding a placeholder choice with the saved name and id,
            // marked Duplicate. Example: saved "Cam" with id 7 while OBS lists "Cam" with id 3
            // gives a placeholder that is selected.
            if (!string.IsNullOrWhiteSpace(current) && selected is string)
            {
                selected = new ObsSourceChoice { Name = current, Id = itemId, Duplicate = true };
                combo.Items.Add(selected);
            }
            combo.SelectedItem = selected;
        }

        /// <summary>
        /// Restores the previous flag value instead of clearing it, so a call made during a full
        /// rebuild does not end that rebuild's guard early.
        /// </summary>
        private void PopulateSourceComboSafe(ComboBox combo, string sceneName, string current, int itemId = -1)
        {
            bool previous = rebuildingFrames; rebuildingFrames = true; PopulateSourceCombo(combo, sceneName, current, itemId); rebuildingFrames = previous;
        }

        /// <summary>
        /// Saves the whole config, tells the bridge that frame settings changed, refreshes this
        /// card's state, and recounts the summary from the cards currently shown.
        /// </summary>
        private void SaveBinding(FrameCardContext context)
        {
            ConfigStore.Save(config);
            bridge.FrameSettingsChanged();
            UpdateFrameCard(context);
            int allowed = 0;
            foreach (var item in frameContexts) if (item.Binding.Enabled && !string.IsNullOrWhiteSpace(item.Binding.SceneName) && !string.IsNullOrWhiteSpace(item.Binding.SourceName)) allowed++;
            frameSummary.Text = frameContexts.Count + " рамок · " + allowed + " для автоматики";
        }

        /// <summary>
        /// A card is ready when it has a scene, a source and a frame visible in the overlay. The
        /// apply button also needs OBS to be connected, but not the allow box. States in order:
        /// hidden frame, allow box off (ready for a manual check or incomplete), allowed but
        /// incomplete, fully configured.
        /// </summary>
        private void UpdateFrameCard(FrameCardContext context)
        {
            bool ready = !string.IsNullOrWhiteSpace(context.Binding.SceneName) && !string.IsNullOrWhiteSpace(context.Binding.SourceName) && context.Frame.VisibleInOverlay;
            context.Apply.Enabled = ready && bridge.GetStatus().Obs.State == "connected";
            if (!context.Frame.VisibleInOverlay) { context.State.Text = "Скрыта в Студии"; context.State.ForeColor = muted; }
            else if (!context.Binding.Enabled) { context.State.Text = ready ? "Готово к ручной проверке" : "Выберите сцену и источник"; context.State.ForeColor = ready ? muted : orange; }
            else if (string.IsNullOrWhiteSpace(context.Binding.SceneName) || string.IsNullOrWhiteSpace(context.Binding.SourceName)) { context.State.Text = "Выберите сцену и источник"; context.State.ForeColor = orange; }
            else { context.State.Text = "Настроено"; context.State.ForeColor = green; }
        }

        /// <summary>
        /// Gives every card and activity header the list panel's width minus 10, at least 760
        /// pixels.
        /// </summary>
        private void ResizeFrameCards()
        {
            if (frameCards == null) return;
            int width = Math.Max(760, frameCards.ClientSize.Width - 10);
            foreach (Control item in frameCards.Controls) item.Width = width;
        }

        /// <summary>
        /// Can be called from outside the form on any thread, so the banner and button change
        /// inside SafeUi. The manifest is kept for InstallAvailableUpdateAsync.
        /// </summary>
        public void ShowAvailableUpdate(UpdateManifest manifest)
        {
            SafeUi(() => { availableUpdate = manifest; updateBanner.Text = "Доступен Bridge " + manifest.Version + ". Файл будет проверен перед установкой."; updateBanner.ForeColor = text; installUpdate.Text = "Скачать и установить"; installUpdate.Visible = true; });
        }

        /// <summary>
        /// Shows the install button when UpdateService.IsNewer finds the manifest version newer
        /// than Program.Version. With showCurrent a dialog also confirms an up-to-date version.
        /// Check errors are always shown in a dialog.
        /// </summary>
        private async Task CheckUpdatesAsync(bool showCurrent)
        {
            try
            {
                var manifest = await updates.CheckAsync(lifetime.Token);
                if (UpdateService.IsNewer(manifest.Version, Program.Version)) ShowAvailableUpdate(manifest);
                else if (showCurrent) MessageBox.Show("У вас установлена актуальная версия " + Program.Version + ".", "Обновления", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error) { MessageBox.Show(error.Message, "Не удалось проверить обновления", MessageBoxButtons.OK, MessageBoxIcon.Hand); }
        }

        /// <summary>
        /// Does nothing until an update has been announced. It downloads the file with the lifetime
        /// token and starts the installer with the manifest's SHA-256. After success the button
        /// stays disabled. A failure re-enables it with retry text.
        /// </summary>
        private async Task InstallAvailableUpdateAsync()
        {
            var manifest = availableUpdate; if (manifest == null) return;
            installUpdate.Enabled = false;
            try
            {
                string file = await updates.DownloadAsync(manifest, lifetime.Token);
                updates.StartInstaller(file, manifest.Sha256, false);
            }
            catch (Exception error) { MessageBox.Show(error.Message, "Обновление не установлено", MessageBoxButtons.OK, MessageBoxIcon.Error); installUpdate.Enabled = true; installUpdate.Text = "Повторить загрузку"; }
        }

        /// <summary>
        /// Builds a status card with a title, a bold state line and a message area, and hands the
        /// two labels back through the out parameters. Controls are added in reverse, because the
        /// last Top-docked control is laid out first: the title ends up on top, the state below it,
        /// and the message fills the rest.
        /// </summary>
        private Panel StatusCard(string title, out Label stateLabel, out Label messageLabel)
        {
            var card = new Panel { Dock = DockStyle.Fill, BackColor = panel, Margin = new Padding(0, 0, 8, 0), Padding = new Padding(16) };
            var header = new Label { Dock = DockStyle.Top, Height = 23, Text = title, ForeColor = muted };
            stateLabel = new Label { Dock = DockStyle.Top, Height = 31, Text = "Проверяем…", Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = orange };
            messageLabel = new Label { Dock = DockStyle.Fill, Text = "", ForeColor = muted };
            card.Controls.Add(messageLabel); card.Controls.Add(stateLabel); card.Controls.Add(header);
            return card;
        }

        /// <summary>
        /// Builds a settings block with a bold title at y 10 and a description at y 36 that follows
        /// the panel's width. Callers place their own controls at y 65.
        /// </summary>
        private Panel SettingsPanel(string title, string copy)
        {
            var panelResult = new Panel { Dock = DockStyle.Fill, BackColor = panel, Margin = new Padding(0, 0, 0, 8) };
            var description = new Label { Left = 20, Top = 36, Width = 860, Height = 28, Text = copy, ForeColor = muted };
            panelResult.Resize += (sender, args) => description.Width = Math.Max(320, panelResult.ClientSize.Width - 40);
            panelResult.Controls.Add(description);
            panelResult.Controls.Add(new Label { Left = 20, Top = 10, Width = 600, Height = 23, Text = title, Font = new Font(Font, FontStyle.Bold), ForeColor = text });
            return panelResult;
        }

        /// <summary>
        /// Pages start hidden. ShowPage makes one of them visible.
        /// </summary>
        private Panel Page() { return new Panel { Dock = DockStyle.Fill, BackColor = background, Visible = false }; }
        private TextBox Input() { return new TextBox { BackColor = field, ForeColor = text, BorderStyle = BorderStyle.FixedSingle }; }
        private ComboBox Combo() { return new ReadableComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = field, ForeColor = text, FlatStyle = FlatStyle.Flat }; }

        /// <summary>
        /// Primary buttons are orange with black text; others use the strong panel colour. Each
        /// button gets its own new bold Font, which RefreshFrameCards later disposes for card
        /// buttons.
        /// </summary>
        private Button Button(string label, bool primary)
        {
            var button = new ReadableButton { Text = label, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = primary ? orange : panelStrong, ForeColor = primary ? System.Drawing.Color.Black : text, Font = new Font(Font, FontStyle.Bold), Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderColor = primary ? orange : border;
            button.FlatAppearance.MouseOverBackColor = primary ? System.Drawing.Color.FromArgb(255, 146, 61) : System.Drawing.Color.FromArgb(51, 35, 61);
            return button;
        }

        private Button ActionButton(string label, string actionId)
        {
            var button = Button(label, false);
            button.Click += async (sender, args) => await RunManualActionAsync(actionId);
            return button;
        }

        /// <summary>
        /// With AllowClose set, the caption service is disposed and the lifetime token is cancelled
        /// and then disposed, ending the async calls that use it. Otherwise the close is cancelled
        /// and the window is hidden, so services, subscriptions and running captions or avatar
        /// sessions continue in the tray.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs args)
        {
            if (AllowClose)
            {
                captions.Dispose();
                lifetime.Cancel();
                lifetime.Dispose();
                return;
            }
            args.Cancel = true;
            Hide();
        }

        /// <summary>
        /// Runs an action on the UI thread. Nothing runs once the form is disposed. Calls from
        /// other threads are queued with BeginInvoke, and an exception from queueing, such as a
        /// missing window handle, is swallowed so background events cannot crash the app. On the UI
        /// thread the action runs at once.
        /// </summary>
        private void SafeUi(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(action); } catch { }
            }
            else action();
        }
    }
}
