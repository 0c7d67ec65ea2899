/*
 * Exercises update checking, downloading and the separate updater executable against a release
 * served by StandIn.Release over HTTPS, on the port taken from AppConfig.OfficialBaseUrl. Each
 * test instance gets its own temporary folder holding a copy of the stub installer. The
 * constructor serves that copy as version 0.66.0 and trusts the certificate through cert-sync, and
 * Dispose stops the release and deletes the folder. CheckAsync reads the manifest and
 * DownloadAsync validates it and stores the file under ConfigStore.DirectoryPath. The updater's
 * entry point is then invoked in-process with a process id, the installer path and its hash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    public sealed class UpdateTests : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives each test instance a separate folder, so no two instances share
        /// one installer copy.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "zaltetra-update-" + Guid.NewGuid().ToString("N"));
        private readonly string installer;
        private readonly StandIn release;
        private readonly int httpsPort;
        // One certificate for every test of a run: Mono finds trusted certificates by subject.
        private static readonly string Certificate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "zaltetra-studio-cert.pfx");

        public UpdateTests()
        {
            Directory.CreateDirectory(folder);
            // The name carries the version and the "-installer.exe" suffix; the download test
            // expects this same name back and is refused when the suffix changes.
            installer = Path.Combine(folder, "ZalteTra-Setup-0.66.0-installer.exe");
            File.Copy(Path.Combine(StandIn.Root, "bin", "stubs", "Installer", "Installer.exe"), installer);
            // The official site is a setting (tests/App.config names port 58443); the stand-in's own
            // certificate is the one trusted.
            release = StandIn.Release("0.66.0", installer, httpsPort = new Uri(AppConfig.OfficialBaseUrl).Port, Certificate);
            // Trust runs in the constructor, before any test makes a request, and uses the .crt
            // that sits beside the shared .pfx path.
            Trust(Path.ChangeExtension(Certificate, ".crt"));
        }

        public void Dispose()
        {
            release.Dispose();
            // Deletion errors are swallowed, so a file that is still held open leaves the folder
            // behind instead of failing the test.
            try { Directory.Delete(folder, true); } catch { }
        }

        /// <summary>
        /// Adds the certificate to Mono's trust store of this user (the tests' own home folder), as
        /// README says for a run.
        /// </summary>
        private static void Trust(string certificate)
        {
            // The quotes keep a path with spaces as one argument, and WaitForExit keeps the
            // constructor from going on before the store is updated.
            using (var sync = Process.Start(new ProcessStartInfo("cert-sync", "--user --quiet \"" + certificate + "\"") { UseShellExecute = false }))
                sync.WaitForExit();
        }

        private static string Refusal(UpdateService updates, UpdateManifest manifest)
        {
            // Wait wraps the task's exception in an AggregateException, so the inner message is
            // returned for each case to compare with the expected refusal text.
            return Assert.Throws<AggregateException>(() => updates.DownloadAsync(manifest, default(System.Threading.CancellationToken)).Wait()).InnerException.Message;
        }

        [Fact]
        public void IsNewerComparesTheNumericVersion()
        {
            Assert.True(UpdateService.IsNewer("0.66.0", "0.65.0"));
            // Compared as numbers, 10 is greater than 9, even though "10" sorts before "9" as
            // text.
            Assert.True(UpdateService.IsNewer("0.65.10", "0.65.9"));
            // A pre-release suffix on equal numbers does not count as newer.
            Assert.False(UpdateService.IsNewer("0.65.0-beta", "0.65.0"));
            Assert.False(UpdateService.IsNewer("0.64.9", "0.65.0"));
            // A version that does not parse is not reported as newer.
            Assert.False(UpdateService.IsNewer("новая", "0.65.0"));
        }

        [Fact]
        public void ManifestIsReadAndABadVersionRefused()
        {
            using (var updates = new UpdateService(new AppConfig()))
            {
                UpdateManifest manifest = updates.CheckAsync(default(System.Threading.CancellationToken)).Result;
                Assert.Equal("0.66.0", manifest.Version);
                Assert.Equal(new FileInfo(installer).Length, manifest.SizeBytes);
                Assert.Equal(UpdateService.Sha256(installer), manifest.Sha256);
                Assert.Equal("https://127.0.0.1:" + httpsPort + "/downloads/bridge/ZalteTra-Setup-0.66.0-installer.exe", manifest.DownloadUrl);
            }
            // The first release is disposed so the second one can serve on the same port.
            release.Dispose();
            using (var bad = StandIn.Release("новая", installer, httpsPort, Certificate))
            using (var updates = new UpdateService(new AppConfig()))
            {
                // A non-numeric version is refused at check time, so CheckAsync itself throws.
                var error = Assert.Throws<AggregateException>(() => updates.CheckAsync(default(System.Threading.CancellationToken)).Wait()).InnerException;
                Assert.Equal("Сервер обновлений передал некорректную версию", error.Message);
            }
        }

        [Fact]
        public void DownloadIsCheckedBeforeItIsKept()
        {
            using (var updates = new UpdateService(new AppConfig()))
            {
                UpdateManifest good = updates.CheckAsync(default(System.Threading.CancellationToken)).Result;
                // MemberwiseClone, called by reflection, gives a shallow copy, so each case alters
                // one field while good stays intact for the final download.
                Func<Action<UpdateManifest>, UpdateManifest> changed = change => { var copy = (UpdateManifest)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(good, null); change(copy); return copy; };
                Assert.Equal("Недопустимый источник обновления", Refusal(updates, changed(m => m.DownloadUrl = m.DownloadUrl.Replace("https:", "http:"))));
                Assert.Equal("Недопустимый источник обновления", Refusal(updates, changed(m => m.DownloadUrl = m.DownloadUrl.Replace("127.0.0.1", "localhost"))));
                Assert.Equal("Недопустимый файл обновления Bridge", Refusal(updates, changed(m => m.DownloadUrl = m.DownloadUrl.Replace("-installer.exe", ".exe"))));
                Assert.Equal("Размер загруженного обновления не совпал с сервером", Refusal(updates, changed(m => m.SizeBytes++)));
                Assert.Equal("Контрольная сумма обновления не совпала", Refusal(updates, changed(m => m.Sha256 = new string('a', 64))));
                string updatesFolder = Path.Combine(ConfigStore.DirectoryPath, "updates");
                // None of the refused cases may leave an .exe in the updates folder.
                Assert.Empty(Directory.GetFiles(updatesFolder, "*.exe"));

                // Only the unaltered manifest yields a file; it is named after the URL's last
                // segment and hashes to the served value.
                string file = updates.DownloadAsync(good, default(System.Threading.CancellationToken)).Result;
                Assert.Equal(Path.Combine(updatesFolder, "ZalteTra-Setup-0.66.0-installer.exe"), file);
                Assert.Equal(good.Sha256, UpdateService.Sha256(file));
                File.Delete(file);
            }
        }

        [Fact]
        public void UpdaterRunsTheInstallerOnceTheAppHasExited()
        {
            // The updater assembly is loaded into the test process, so Main's return value is read
            // directly as the exit code.
            MethodInfo main = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalteTra.Updater.exe")).EntryPoint;
            string log = Path.Combine(folder, "installer.log"), hash = UpdateService.Sha256(installer);
            // The stub installer appends the arguments of each run to this log, one line per run.
            Environment.SetEnvironmentVariable("ZALTETRA_INSTALLER_LOG", log);
            try
            {
                // The arguments are the process id to wait for, the installer path, the expected
                // hash, and --silent when requested.
                Func<int, bool, int> run = (pid, silent) => (int)main.Invoke(null, new object[] { silent ? new[] { pid.ToString(), installer, hash, "--silent" } : new[] { pid.ToString(), installer, hash } });
                using (var app = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
                    Assert.Equal(0, run(app.Id, true));
                // No process has id int.MaxValue, so the updater can run the installer at once.
                Assert.Equal(0, run(int.MaxValue, false));
                // The silent run passes "/S /UPDATED=1" and the other run passes only
                // "/UPDATED=1".
                Assert.Equal(new[] { "/S /UPDATED=1", "/UPDATED=1" }, File.ReadAllLines(log));

                // While the updater waits for the app, the checked installer can't be replaced.
                using (var app = Process.Start(new ProcessStartInfo("sleep", "3") { UseShellExecute = false }))
                {
                    var waiting = System.Threading.Tasks.Task.Run(() => run(app.Id, true));
                    // The one-second pause gives the updater time to open the installer before the
                    // write is attempted.
                    System.Threading.Thread.Sleep(1000);
                    byte[] other = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalteTra.Updater.exe"));
                    // Any bytes that differ will do; the write must fail with IOException because
                    // the waiting updater holds the file.
                    Assert.Throws<IOException>(() => { using (var replacing = File.OpenWrite(installer)) replacing.Write(other, 0, other.Length); });
                    Assert.Equal(0, waiting.Result);
                }

                Environment.SetEnvironmentVariable("ZALTETRA_INSTALLER_EXIT", "1");
                // When the installer exits with 1, the updater returns 5.
                Assert.Equal(5, run(int.MaxValue, true));
                Environment.SetEnvironmentVariable("ZALTETRA_INSTALLER_EXIT", null);
                // A 70-second process outlives the updater's wait, so the updater returns 4
                // without running the installer, and the process is then killed.
                using (var app = Process.Start(new ProcessStartInfo("sleep", "70") { UseShellExecute = false }))
                {
                    Assert.Equal(4, run(app.Id, true));
                    app.Kill();
                }
                // The four lines come from the two first runs, the waiting run and the exit-1 run;
                // the run that gave up added none.
                Assert.Equal(4, File.ReadAllLines(log).Length);
            }
            finally { Environment.SetEnvironmentVariable("ZALTETRA_INSTALLER_LOG", null); Environment.SetEnvironmentVariable("ZALTETRA_INSTALLER_EXIT", null); }
        }
    }
}
