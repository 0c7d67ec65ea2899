/*
 * Checks the official server for a newer build, downloads and verifies its installer, and hands it
 * to a separate updater process. CheckAsync reads the latest.json manifest, and IsNewer compares
 * its version with the current one. DownloadAsync fetches the installer into the updates folder
 * and checks its size and SHA-256. StartInstaller then launches a copy of the updater with that
 * file and hash and exits the app, while leftover updater copies are removed each time the service
 * is created.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CalnoTo.Bridge
{
    internal sealed class UpdateService : IDisposable
    {
        private readonly AppConfig config;
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public UpdateService(AppConfig config)
        {
            this.config = config;
            // This sets the protocols for every connection in the process, not only for this
            // client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalteTra/" + Program.Version);
            CleanupOldUpdaterCopies();
        }

        public event Action<int> ProgressChanged;

        /// <summary>
        /// Fetches the manifest and throws on a non-success status or a version that does not
        /// parse. The other fields are copied as given, with the hash lowercased to match the
        /// output of Sha256.
        /// </summary>
        public async Task<UpdateManifest> CheckAsync(CancellationToken cancellationToken)
        {
            using (var response = await http.GetAsync(AppConfig.OfficialBaseUrl + "downloads/bridge/latest.json", cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Сервер обновлений временно недоступен: " + (int)response.StatusCode);
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var data = json.Deserialize<Dictionary<string, object>>(text);
                if (!IsValidVersion(JsonUtil.String(data, "version"))) throw new InvalidOperationException("Сервер обновлений передал некорректную версию");
                return new UpdateManifest
                {
                    Version = JsonUtil.String(data, "version"),
                    DownloadUrl = JsonUtil.String(data, "downloadUrl"),
                    ReleaseUrl = JsonUtil.String(data, "releaseUrl"),
                    Sha256 = JsonUtil.String(data, "sha256").ToLowerInvariant(),
                    SizeBytes = JsonUtil.Long(data, "sizeBytes"),
                    PublishedAt = JsonUtil.String(data, "publishedAt"),
                    ReleaseNotes = JsonUtil.String(data, "releaseNotes")
                };
            }
        }

        /// <summary>
        /// Compares only the numeric part before any - or + suffix, so 0.63.0-beta is newer than
        /// 0.62.0 but 0.62.0-beta is not newer than 0.62.0. If either version fails to parse, the
        /// result is false and no update is offered.
        /// </summary>
        public static bool IsNewer(string available, string current)
        {
            Version left;
            Version right;
            if (!Version.TryParse(NumericVersion(available), out left) || !Version.TryParse(NumericVersion(current), out right))
                return false;
            return left > right;
        }

        /// <summary>
        /// Before any bytes are fetched, it requires an HTTPS URL on the official host, an
        /// installer file name of the fixed pattern and a hash of 64 lowercase hex digits.
        /// </summary>
        public async Task<string> DownloadAsync(UpdateManifest manifest, CancellationToken cancellationToken)
        {
            Uri uri = new Uri(manifest.DownloadUrl, UriKind.Absolute);
            Uri official = new Uri(AppConfig.OfficialBaseUrl);
            if (uri.Scheme != Uri.UriSchemeHttps || !String.Equals(uri.Host, official.Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Недопустимый источник обновления");
            string name = Path.GetFileName(uri.LocalPath);
            if (!Regex.IsMatch(name, "^ZalteTra-Setup-\\d+\\.\\d+\\.\\d+-installer\\.exe$", RegexOptions.CultureInvariant))
                throw new InvalidOperationException("Недопустимый файл обновления Bridge");
            if (!Regex.IsMatch(manifest.Sha256 ?? "", "^[a-f0-9]{64}$", RegexOptions.CultureInvariant))
                throw new InvalidOperationException("Не указана контрольная сумма обновления");
            string directory = Path.Combine(ConfigStore.DirectoryPath, "updates");
            Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, name);
            // The download goes to a .download file, so the target name appears only after the
            // file has been verified.
            string partial = target + ".download";
            using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Не удалось загрузить обновление: " + (int)response.StatusCode);
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 128, true))
                {
                    byte[] buffer = new byte[1024 * 128];
                    long copied = 0;
                    int read;
                    Action<int> progress = ProgressChanged;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        copied += read;
                        // Reports the percent of the manifest size. Math.Max keeps a zero or
                        // negative size from dividing by zero; for example, 30 MB of 60 MB reports
                        // 50.
                        if (progress != null) progress((int)(copied * 100 / Math.Max(1, manifest.SizeBytes)));
                    }
                }
            }
            FileInfo info = new FileInfo(partial);
            // A missing or different size rejects the file even when the body downloaded fully,
            // and the partial file is deleted.
            if (manifest.SizeBytes <= 0 || info.Length != manifest.SizeBytes)
            {
                File.Delete(partial);
                throw new InvalidOperationException("Размер загруженного обновления не совпал с сервером");
            }
            string actual = Sha256(partial);
            if (!String.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(partial);
                throw new InvalidOperationException("Контрольная сумма обновления не совпала");
            }
            // An older file with the same name is replaced only after both checks have passed.
            if (File.Exists(target)) File.Delete(target);
            File.Move(partial, target);
            return target;
        }

        /// <summary>
        /// Starts a uniquely named copy of the updater and passes it this process's id, the quoted
        /// installer path, the expected hash and --silent when requested. It then exits the
        /// application.
        /// </summary>
        public void StartInstaller(string installerPath, string expectedSha256, bool silent)
        {
            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalteTra.Updater.exe");
            if (!File.Exists(updater)) throw new FileNotFoundException("Компонент обновления не найден", updater);
            string updaterDir = Path.Combine(ConfigStore.DirectoryPath, "updates");
            Directory.CreateDirectory(updaterDir);
            // The process id and tick count keep each copy's name distinct, and
            // CleanupOldUpdaterCopies removes these copies on a later start.
            string copy = Path.Combine(updaterDir, "BridgeUpdater-" + Process.GetCurrentProcess().Id + "-" + DateTime.UtcNow.Ticks + ".exe");
            File.Copy(updater, copy, true);
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = copy;
            startInfo.Arguments = Process.GetCurrentProcess().Id + " " + Quote(installerPath) + " " + expectedSha256 + (silent ? " --silent" : "");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WorkingDirectory = ConfigStore.DirectoryPath;
            Process.Start(startInfo);
            Program.ExitForUpdate();
        }

        /// <summary>
        /// Returns the hash as lowercase hex with no separators, the form DownloadAsync compares
        /// with the manifest.
        /// </summary>
        public static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Cuts the text at the first - or +. Null becomes empty, which then fails Version parsing.
        /// </summary>
        private static string NumericVersion(string value)
        {
            string text = value ?? "";
            int suffix = text.IndexOfAny(new[] { '-', '+' });
            return suffix >= 0 ? text.Substring(0, suffix) : text;
        }

        private static bool IsValidVersion(string value)
        {
            Version parsed;
            return Version.TryParse(NumericVersion(value), out parsed);
        }

        private static string Quote(string value)
        {
            // Escapes embedded quotes with a backslash and wraps the value in quotes, so a path
            // with spaces stays one argument.
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Deletes leftover updater copies one at a time. A file that cannot be deleted, such as a
        /// copy still running, and any folder error are ignored.
        /// </summary>
        private static void CleanupOldUpdaterCopies()
        {
            try
            {
                string directory = Path.Combine(ConfigStore.DirectoryPath, "updates");
                if (!Directory.Exists(directory)) return;
                foreach (string path in Directory.GetFiles(directory, "BridgeUpdater-*.exe"))
                {
                    try { File.Delete(path); } catch { }
                }
            }
            catch { }
        }

        public void Dispose() { http.Dispose(); }
    }
}
