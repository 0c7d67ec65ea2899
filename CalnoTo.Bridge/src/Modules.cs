/*
 * Helpers for module installs and downloads: startup cleanup of leftover folders, finding an
 * installed version beside a folder, a removal marker file, one shared HttpClient, response header
 * checks, SHA-256 hashing, zip entry unpacking and megabyte formatting. The lazily created client
 * is the only state kept. Cleanup runs on a worker task, while the other helpers are called
 * directly by their users.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace CalnoTo.Bridge
{
    internal static class ModuleStorage
    {
        /// <summary>
        /// Removes, off the UI thread, what interrupted installs and downloads leave in the data
        /// folders. Failures are ignored: a locked leftover is tried again at the next start.
        /// </summary>
        public static void Schedule()
        {
            // The returned task is not awaited or observed.
            Task.Run(delegate
            {
                string data = ConfigStore.DirectoryPath;
                string captions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoTo", "Captions");
                DeleteFolders(Path.Combine(data, "avatar"), ".install-*");
                DeleteFolders(Path.Combine(data, "avatar"), ".old-*");
                DeleteFolders(captions, "*.partial-*");
                DeleteFolders(Path.Combine(data, "avatar-tracking"), "*-old-*");
                DeleteFolders(Path.Combine(data, "Translation"), "*.installing");
                DeleteFolders(Path.Combine(data, "TranslationGpu"), "*.installing");
                string updates = Path.Combine(data, "updates");
                // A download younger than an hour may still be written by this start's update check.
                if (Directory.Exists(updates))
                    foreach (string file in Directory.GetFiles(updates, "*.download"))
                        try { if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddHours(-1)) File.Delete(file); } catch { }
            });
        }

        private static void DeleteFolders(string root, string pattern)
        {
            try
            {
                if (!Directory.Exists(root)) return;
                // The outer try covers a root that cannot be listed; a folder that fails to delete
                // is logged and the remaining folders are still tried.
                foreach (string folder in Directory.GetDirectories(root, pattern))
                    try { Directory.Delete(folder, true); } catch (Exception error) { Log.Write("Не удалось удалить " + folder + ": " + error.Message); }
            }
            catch { }
        }
    }

    internal static class ModulePackage
    {
        private const string RemovedMarker = ".removed";

        /// <summary>
        /// The name of the newest other version folder beside dir that holds all the given files,
        /// or an empty string.
        /// </summary>
        public static string InstalledVersion(string dir, params string[] files)
        {
            string root = Path.GetDirectoryName(dir);
            if (!Directory.Exists(root)) return "";
            Version best = null; string found = "";
            foreach (string folder in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(folder);
                Version version;
                // Skips dir itself and any sibling whose name does not parse as a version, such as
                // "beta".
                if (string.Equals(Path.GetFullPath(folder), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase) || !Version.TryParse(name, out version)) continue;
                if (!files.All(file => File.Exists(Path.Combine(folder, file)))) continue;
                // Compared as Version, so 1.10.0 beats 1.9.0 even though it sorts lower as text.
                // If no files are given, every version folder qualifies.
                if (best == null || version > best) { best = version; found = name; }
            }
            return found;
        }

        public static bool Removed(string dir) { return File.Exists(Path.Combine(dir, RemovedMarker)); }
        /// <summary>
        /// Errors are ignored, including a folder or marker that does not exist.
        /// </summary>
        public static void ClearRemoved(string dir) { try { File.Delete(Path.Combine(dir, RemovedMarker)); } catch { } }
    }

    internal static class AppHttp
    {
        /// <summary>
        /// Lazy's default mode creates the client only once, even if several threads call first at
        /// the same time; the ten-minute timeout and user agent apply to every request made through
        /// it.
        /// </summary>
        private static readonly Lazy<HttpClient> Shared = new Lazy<HttpClient>(delegate
        {
            var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ZalteTra/" + Program.Version);
            return client;
        });

        public static HttpClient Client() { return Shared.Value; }
    }

    internal static class AppDownload
    {
        public static string VersionFromHeaders(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Сервер модулей недоступен: HTTP " + (int)response.StatusCode + ".");
            // The header is looked up in the response headers, then in the content headers; if it
            // is missing, the result is "".
            return HeaderValue(response, "X-Sylania-Version");
        }

        public static void AssertVersion(string version)
        {
            // An exact string match against the app's own version, so a missing header fails too.
            if (version != Program.Version) throw new InvalidOperationException("Сервер передал модуль другой версии" + (string.IsNullOrEmpty(version) ? "." : ": " + version + "."));
        }

        public static string HeaderValue(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            if (response.Headers.TryGetValues(name, out values) || (response.Content != null && response.Content.Headers.TryGetValues(name, out values)))
                return values.FirstOrDefault() ?? "";
            return "";
        }

        public static string Sha256(byte[] bytes)
        {
            // Returns 64 lowercase hex digits with no dashes, the same form as
            // BridgeRuntime.CaptionsSha256.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Writes the entry under temp without its top folder and returns its full name, for the
        /// caller to check. An entry with no top folder is not written; one that would land outside
        /// temp is refused.
        /// </summary>
        public static string UnpackZipEntry(string temp, ZipArchiveEntry entry)
        {
            string name = entry.FullName.Replace('\\', '/');
            int slash = name.IndexOf('/');
            string relative = slash < 0 ? "" : name.Substring(slash + 1);
            // For "captions/web/app.js" the relative part is "web/app.js"; for "readme.txt" or
            // "captions/" it is empty and nothing is written.
            if (relative.Length == 0) return name;
            string root = Path.GetFullPath(temp);
            string target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The resolved target must lie under temp, so an entry whose ".." segments climb out
            // throws.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Неверный состав архива.");
            // A name ending in a slash is a folder: it is only created.
            if (name.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(target); return name; }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            entry.ExtractToFile(target, true);
            return name;
        }
    }

    internal static class AppInfo
    {
        public static string Megabytes(long bytes)
        {
            // Divides by 1 MiB and uses the invariant culture, so 6475 bytes gives "0.01 МБ",
            // always with a decimal point.
            return (bytes / 1048576.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " МБ";
        }
    }
}
