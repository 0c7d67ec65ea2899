using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace CalnoTo.Bridge.Updater {
    static class Program {
        /// <summary>
        /// Exit codes: 0 success, 1 unexpected exception, 2 bad arguments.
        /// </summary>
        static int Main(string[] args) {
            try {
                if (args.Length < 3) return 2;
                int appPid; if (!int.TryParse(args[0], out appPid)) return 2;
                string installer = Path.GetFullPath(args[1]);
                string expectedHash = args[2].ToLowerInvariant();
                bool silent = Array.IndexOf(args, "--silent") >= 0;
                // Exit 3 when the file is missing, the hash is not 64 characters, or the file's
                // SHA-256 differs from the argument; the argument was lower-cased so the hex
                // compare ignores case. The installer is hashed through a handle that stays open,
                // readable but not writable, until the install is over, so the file that runs is
                // the file that was checked.
                if (!File.Exists(installer) || expectedHash.Length != 64) return 3;
                using (FileStream verified = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (Sha256(verified) != expectedHash) return 3;
                    // GetProcessById throws ArgumentException once the process has already exited, so
                    // that case falls through to the install; exit 4 if it is still running after 60
                    // seconds. HasExited is polled because Mono's WaitForExit returns at once for a
                    // process it did not start.
                    try { Process app = Process.GetProcessById(appPid); Stopwatch waited = Stopwatch.StartNew(); while (!app.HasExited) { if (waited.ElapsedMilliseconds >= 60000) return 4; System.Threading.Thread.Sleep(200); } } catch (ArgumentException) { }
                    ProcessStartInfo setup = new ProcessStartInfo();
                    setup.FileName = installer;
                    setup.Arguments = silent ? "/S /UPDATED=1" : "/UPDATED=1";
                    setup.UseShellExecute = true;
                    setup.WorkingDirectory = Path.GetDirectoryName(installer);
                    Process installerProcess = Process.Start(setup);
                    // Exit 5 if the installer fails to start, runs past 3 minutes, or returns
                    // non-zero.
                    if (installerProcess == null || !installerProcess.WaitForExit(180000) || installerProcess.ExitCode != 0) return 5;
                    string relaunch = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZalteTra", "ZalteTra.exe");
                    if (File.Exists(relaunch)) { ProcessStartInfo restart = new ProcessStartInfo(); restart.FileName = relaunch; restart.UseShellExecute = true; Process.Start(restart); }
                    return 0;
                }
            } catch { return 1; }
        }
        static string Sha256(Stream stream) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    }
}
