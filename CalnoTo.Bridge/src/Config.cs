/*
 * Holds the bridge's persisted settings and the helpers that load, save and protect them.
 * ConfigStore reads and writes AppConfig as JSON in the user's local application data folder and
 * runs Normalize on both paths, so malformed or out-of-range values are reset before use and
 * before writing. On load, the stored autostart flag is replaced by the state of the current
 * user's Run registry key, and on save it is written back there. The device token and OBS password
 * are kept only in DPAPI-encrypted form through SecretStore. Log appends timestamped lines to a
 * file in the same folder and raises an event for each line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CalnoTo.Bridge
{
    /// <summary>
    /// Links one frame of an activity, keyed by ActivityId and FrameId, to a scene and source,
    /// together with camera framing values. EnsureBinding creates new bindings disabled, with empty
    /// scene and source names.
    /// </summary>
    [Serializable]
    internal sealed class FrameBinding
    {
        public string ActivityId = "";
        public string ActivityTitle = "";
        public string FrameId = "";
        public string FrameTitle = "";
        public bool Enabled = false;
        public string SceneName = "";
        public string SourceName = "";
        public int SceneItemId = -1;
        public double CameraZoom = 100;
        public double CameraPanX = 0;
        public double CameraPanY = 0;
        public string CameraFit = "";
        // Runtime-only preview state, not persisted.
        [ScriptIgnore]
        public string PreviewIdentity = "";
        [ScriptIgnore]
        public string PreviewFrame = "";
    }

    /// <summary>
    /// Stored in AppConfig.CameraPlacements. Every field is public, so JavaScriptSerializer writes
    /// and reads each of them.
    /// </summary>
    [Serializable]
    internal sealed class CameraPlacement
    {
        public bool OriginalEnabled;
        public bool Committed;
        public bool VisibilityTouched;
        public bool Retired;
        public bool PreviousEnabled;
        public string Collection = "";
        public string SceneName = "";
        public string SourceName = "";
        public string SourceUuid = "";
        public int OriginalItemId = -1;
        public string HelperScene = "";
        public int HelperItemId = -1;
        public int ChildItemId = -1;
        public string ActivityId = "";
        public string FrameId = "";
        public string OriginalTransform = "";
    }

    /// <summary>
    /// Found by FindSavedTransform on scene name, scene item id and, optionally, collection.
    /// TransformJson is a plain string, so it is stored as an escaped string inside settings.json
    /// rather than as a nested object.
    /// </summary>
    [Serializable]
    internal sealed class SavedTransform
    {
        public string SceneName = "";
        public int SceneItemId = 0;
        public string TransformJson = "";
        public string Collection = "";
        public string SourceName = "";
        public string SourceUuid = "";
        public string AppliedIdentity = "";
    }

    [Serializable]
    internal sealed class AvatarPlacement
    {
        public string Collection = "";
        public string SceneName = "";
        public string SourceName = "";
        public string SourceUuid = "";
        public string WidgetSource = "";
        public int ItemId = -1;
    }

    /// <summary>
    /// JavaScriptSerializer writes every public instance field and property without ScriptIgnore to
    /// settings.json. Because it only overwrites values present in the JSON, the field initializers
    /// supply defaults for keys missing from an older file. The token and password reach the file
    /// only through their Protected fields.
    /// </summary>
    [Serializable]
    internal sealed class AppConfig
    {
        public string ServiceBaseUrl = "https://studio.control-service.example";
        public string DeviceTokenProtected = "";
        public string DeviceId = "";
        public string DeviceName = "ZalteTra";
        public string StreamerKey = "";
        public string ObsWebSocketUrl = "ws://127.0.0.1:4455";
        public string ObsPasswordProtected = "";
        public bool StartWithWindows = false;
        public string UpdateMode = "notify";
        public bool AutoFrameSyncEnabled = false;
        public bool NowPlayingEnabled = false;
        public string NowPlayingApp = "";
        public string CaptionMicrophone = "";
        public double CaptionThreshold = 0.008;
        public int CaptionThreads = 2;
        public string CaptionCpuMode = "auto";
        public string CaptionLanguage = "ru";
        public string TranslationLanguage = "en";
        public bool TranslationEnabled = false;
        public string TranslationDevice = "cpu";
        public string AvatarModel = "vita";
        public string AvatarMicrophone = "";
        public string AvatarInputMode = "voice";
        public string AvatarCameraKey = "";
        public string AvatarHandCamera = "";
        public bool AvatarTrackHands = false;
        public bool AvatarTrackBody = false;
        public double AvatarThreshold = 0.008;
        public int AvatarPort = 0;
        public string AvatarSecret = "";
        public string AvatarScene = "";
        public List<AvatarPlacement> AvatarPlacements = new List<AvatarPlacement>();
        public List<FrameBinding> FrameBindings = new List<FrameBinding>();
        public List<SavedTransform> SavedTransforms = new List<SavedTransform>();
        public List<CameraPlacement> CameraPlacements = new List<CameraPlacement>();

        /// <summary>
        /// The official site, with a trailing slash. The OfficialBaseUrl key in the appSettings of
        /// ZalteTra.exe.config can point it elsewhere, for example at a local test service.
        /// </summary>
        public static string OfficialBaseUrl
        {
            get
            {
                var configured = System.Configuration.ConfigurationManager.AppSettings["OfficialBaseUrl"];
                // Whitespace is trimmed and trailing slashes collapse to exactly one, so a
                // configured value ending in "//" still ends in a single "/".
                return (String.IsNullOrWhiteSpace(configured) ? "https://calnoto.example" : configured.Trim()).TrimEnd('/') + "/";
            }
        }

        /// <summary>
        /// Decrypted on every read and encrypted on every write, so only DeviceTokenProtected
        /// reaches the file. A value that cannot be decrypted, such as one written under another
        /// Windows user, reads as an empty string.
        /// </summary>
        [ScriptIgnore]
        public string DeviceToken { get { return SecretStore.Unprotect(DeviceTokenProtected); } set { DeviceTokenProtected = SecretStore.Protect(value); } }
        /// <summary>
        /// Uses the same scheme for the OBS password, through ObsPasswordProtected.
        /// </summary>
        [ScriptIgnore]
        public string ObsPassword { get { return SecretStore.Unprotect(ObsPasswordProtected); } set { ObsPasswordProtected = SecretStore.Protect(value); } }

        /// <summary>
        /// Replaces invalid values with defaults instead of failing, so the rest of the program
        /// sees values within expected ranges. It runs on every Load and Save, and a second run
        /// leaves the result unchanged.
        /// </summary>
        public void Normalize()
        {
            NowPlayingApp = NowPlayingApp ?? "";
            // Caps the stored app name at 240 characters.
            if (NowPlayingApp.Length > 240) NowPlayingApp = NowPlayingApp.Substring(0, 240);
            Uri service;
            if (!Uri.TryCreate(ServiceBaseUrl, UriKind.Absolute, out service) || (service.Scheme != Uri.UriSchemeHttps && !service.IsLoopback))
            {
                ServiceBaseUrl = "https://studio.control-service.example";
            }
            // Trailing slashes are removed because callers append paths that begin with "/".
            ServiceBaseUrl = ServiceBaseUrl.TrimEnd('/');
            Uri obs;
            // Only ws and wss schemes are kept; anything else, or an unparsable URL, becomes the
            // local default.
            if (!Uri.TryCreate(ObsWebSocketUrl, UriKind.Absolute, out obs) || (obs.Scheme != "ws" && obs.Scheme != "wss"))
            {
                ObsWebSocketUrl = "ws://127.0.0.1:4455";
            }
            if (UpdateMode != "automatic" && UpdateMode != "notify" && UpdateMode != "manual")
            {
                UpdateMode = "notify";
            }
            if (Double.IsNaN(CaptionThreshold) || Double.IsInfinity(CaptionThreshold))
            {
                CaptionThreshold = 0.008;
            }
            // Clamps into [0.001, 0.1], so 0.5 becomes 0.1 and 0 becomes 0.001. NaN is reset just
            // above because Math.Max and Math.Min would pass it through unchanged.
            CaptionThreshold = Math.Max(0.001, Math.Min(0.1, CaptionThreshold));
            if (TranslationDevice != "auto" && TranslationDevice != "cpu" && TranslationDevice != "cuda") TranslationDevice = "cpu";
            AvatarModel = AvatarService.ModelId(AvatarModel);
            // Any input mode other than "camera", including null, becomes "voice".
            AvatarInputMode = AvatarInputMode == "camera" ? "camera" : "voice";
            AvatarCameraKey = AvatarCameraKey ?? "";
            AvatarHandCamera = AvatarHandCamera ?? "";
            if (Double.IsNaN(AvatarThreshold) || Double.IsInfinity(AvatarThreshold)) AvatarThreshold = 0.008;
            AvatarThreshold = Math.Max(0.001, Math.Min(0.1, AvatarThreshold));
            // Ports below 1024 or above 65535 are stored as 0.
            if (AvatarPort < 1024 || AvatarPort > 65535) AvatarPort = 0;
            // The value must be exactly 48 lowercase hex characters. Otherwise 24 random bytes are
            // drawn and written as lowercase hex without dashes, 24 × 2 = 48 characters, which
            // passes this check on later runs.
            if (!System.Text.RegularExpressions.Regex.IsMatch(AvatarSecret ?? "", "^[a-f0-9]{48}$"))
            {
                var secret = new byte[24];
                using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(secret);
                AvatarSecret = BitConverter.ToString(secret).Replace("-", "").ToLowerInvariant();
            }
            // Null lists, for example from a JSON null, are replaced so that later code can call
            // Find and Add without checks.
            if (AvatarPlacements == null) AvatarPlacements = new List<AvatarPlacement>();
            if (FrameBindings == null) FrameBindings = new List<FrameBinding>();
            if (SavedTransforms == null) SavedTransforms = new List<SavedTransform>();
            if (CameraPlacements == null) CameraPlacements = new List<CameraPlacement>();
            if (String.IsNullOrWhiteSpace(DeviceName)) DeviceName = "ZalteTra";
        }

        /// <summary>
        /// Uses ordinal equality on both ids. It returns null when nothing matches and the first
        /// entry when duplicates exist.
        /// </summary>
        public FrameBinding FindBinding(string activityId, string frameId)
        {
            return FrameBindings.Find(item => item.ActivityId == activityId && item.FrameId == frameId);
        }

        /// <summary>
        /// Returns the stored binding for the frame and refreshes its title, or creates a disabled
        /// one when none exists. A new binding is only added in memory and reaches disk with the
        /// next Save, whereas the legacy re-key below saves at once.
        /// </summary>
        public FrameBinding EnsureBinding(FrameDescriptor frame)
        {
            var binding = FindBinding(frame.ActivityId, frame.Id);
            // Re-key a binding stored under the activity id without the "legacy-" prefix.
            if (binding == null && frame.ActivityId.StartsWith("legacy-", StringComparison.Ordinal))
            {
                // For activity "legacy-42", this strips the 7 characters of "legacy-" and looks up
                // "42", then renames the found binding to "legacy-42".
                binding = FindBinding(frame.ActivityId.Substring("legacy-".Length), frame.Id);
                if (binding != null)
                {
                    binding.ActivityId = frame.ActivityId;
                    binding.ActivityTitle = frame.ActivityTitle;
                    ConfigStore.Save(this);
                }
            }
            if (binding != null)
            {
                binding.FrameTitle = frame.Title;
                return binding;
            }
            binding = new FrameBinding { ActivityId = frame.ActivityId, ActivityTitle = frame.ActivityTitle, FrameId = frame.Id, FrameTitle = frame.Title, Enabled = false, SceneName = "", SourceName = "" };
            FrameBindings.Add(binding);
            return binding;
        }

        /// <summary>
        /// A null collection matches entries from any collection; any non-null value must equal the
        /// entry's Collection exactly.
        /// </summary>
        public SavedTransform FindSavedTransform(string sceneName, int sceneItemId, string collection = null)
        {
            return SavedTransforms.Find(item => item.SceneName == sceneName && item.SceneItemId == sceneItemId && (collection == null || item.Collection == collection));
        }
    }

    /// <summary>
    /// Every read and write of settings.json goes through the Sync lock, so Load and Save calls
    /// from different threads of this process do not interleave.
    /// </summary>
    internal static class ConfigStore
    {
        private static readonly object Sync = new object();
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();

        public static string DirectoryPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoTo", "Bridge");
            }
        }

        public static string ConfigPath { get { return Path.Combine(DirectoryPath, "settings.json"); } }
        public static string LogPath { get { return Path.Combine(DirectoryPath, "bridge.log"); } }

        /// <summary>
        /// Any read or parse failure is logged and replaced by a fresh default config, and a file
        /// holding JSON null also yields defaults, so Load never returns null. In both cases
        /// StartWithWindows comes from the registry, not from the file.
        /// </summary>
        public static AppConfig Load()
        {
            lock (Sync)
            {
                try
                {
                    if (File.Exists(ConfigPath))
                    {
                        var config = Json.Deserialize<AppConfig>(File.ReadAllText(ConfigPath, Encoding.UTF8));
                        if (config != null)
                        {
                            config.Normalize();
                            config.StartWithWindows = IsAutostartEnabled();
                            return config;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Не удалось прочитать настройки: " + ex.Message);
                }
                var fallback = new AppConfig();
                fallback.Normalize();
                fallback.StartWithWindows = IsAutostartEnabled();
                return fallback;
            }
        }

        /// <summary>
        /// Normalizes the passed config in place, then writes it as UTF-8 without a byte order mark
        /// to a .tmp file, so a crash mid-write leaves the previous settings.json untouched.
        /// File.Replace swaps it in; if that throws, the old file is deleted and the temporary file
        /// is moved into its place, and the backup is removed afterwards. The Run key is updated
        /// last to match the saved flag.
        /// </summary>
        public static void Save(AppConfig config)
        {
            lock (Sync)
            {
                Directory.CreateDirectory(DirectoryPath);
                config.Normalize();
                var temporary = ConfigPath + ".tmp";
                File.WriteAllText(temporary, Json.Serialize(config), new UTF8Encoding(false));
                if (File.Exists(ConfigPath))
                {
                    var backup = ConfigPath + ".bak";
                    try
                    {
                        File.Replace(temporary, ConfigPath, backup, true);
                    }
                    catch
                    {
                        File.Delete(ConfigPath);
                        File.Move(temporary, ConfigPath);
                    }
                    try { File.Delete(backup); } catch { }
                }
                else
                {
                    File.Move(temporary, ConfigPath);
                }
                SetAutostart(config.StartWithWindows);
            }
        }

        /// <summary>
        /// Writes or removes the value under the current user's Run key. The executable path is
        /// quoted so that paths with spaces work, and a --background argument follows it.
        /// DeleteValue with false does not throw when the value is absent, but registry errors here
        /// reach the caller.
        /// </summary>
        public static void SetAutostart(bool enabled)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (enabled)
                {
                    key.SetValue("ZalteTra", "\"" + System.Windows.Forms.Application.ExecutablePath + "\" --background");
                }
                else
                {
                    key.DeleteValue("ZalteTra", false);
                }
            }
        }

        /// <summary>
        /// Checks only that the value exists, not that it points at this executable. Any registry
        /// error counts as disabled.
        /// </summary>
        public static bool IsAutostartEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    return key != null && key.GetValue("ZalteTra") != null;
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Encrypts strings with Windows DPAPI in the current-user scope, using fixed additional
    /// entropy, and stores the result as Base64. Decryption needs the same Windows user account and
    /// the same entropy bytes.
    /// </summary>
    internal static class SecretStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalnoTo.Bridge.v1");

        public static string Protect(string value)
        {
            // Null or empty input maps to an empty string in both directions, so clearing a value
            // stores nothing.
            if (String.IsNullOrEmpty(value))
            {
                return "";
            }
            var bytes = Encoding.UTF8.GetBytes(value);
            var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        public static string Unprotect(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return "";
            }
            // Invalid Base64 and data that DPAPI rejects both come back as an empty string instead
            // of an exception.
            try
            {
                var encrypted = Convert.FromBase64String(value);
                var bytes = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Appends one timestamped line per call to bridge.log under its lock, then calls LineWritten
    /// subscribers outside the lock on the caller's thread.
    /// </summary>
    internal static class Log
    {
        private static readonly object Sync = new object();
        public static event Action<string> LineWritten;

        public static void Write(string message)
        {
            // The timestamp uses local time with second precision.
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message;
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(ConfigStore.DirectoryPath);
                    File.AppendAllText(ConfigStore.LogPath, line + Environment.NewLine, Encoding.UTF8);
                    var info = new FileInfo(ConfigStore.LogPath);
                    if (info.Length > 2 * 1024 * 1024)
                    {
                        var lines = File.ReadAllLines(ConfigStore.LogPath, Encoding.UTF8);
                        var skipped = Math.Max(0, lines.Length - 2500);
                        File.WriteAllLines(ConfigStore.LogPath, new ArraySegment<string>(lines, skipped, lines.Length - skipped), Encoding.UTF8);
                    }
                }
                catch
                {
                }
            }
            // Copying the event to a local means the null check and the call use the same
            // delegate, even if a subscriber detaches in between.
            var handler = LineWritten;
            if (handler != null) handler(line);
        }
    }
}
