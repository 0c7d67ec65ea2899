/*
 * Tests startup-level behaviour: the program's entry point run with --self-test, the settings
 * store round trip, and the updater's exit codes for bad input. The real entry points are invoked
 * through reflection in this process, so console output is captured by swapping Console.Out.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    public class StartTests
    {
        [Fact]
        public void SelfTestReportsOk()
        {
            var output = new StringWriter();
            TextWriter previous = Console.Out;
            // Console.Out is restored in finally, so a failing entry point does not leave later
            // tests writing into this StringWriter.
            Console.SetOut(output);
            int code;
            try { code = (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--self-test" } }); }
            finally { Console.SetOut(previous); }
            Assert.Equal(0, code);
            Assert.Equal("{\"status\":\"ok\",\"version\":\"0.65.0\",\"tests\":10}", output.ToString().Trim());
        }

        [Fact]
        public void SettingsRoundTripThroughTheStore()
        {
            // These values are corrected on load, as the assertions below show. Trailing slashes
            // are trimmed, the non-WebSocket address becomes the default, the unknown update mode
            // becomes notify, and the threshold is raised to 0.1.
            var config = new AppConfig { ServiceBaseUrl = "http://127.0.0.1:5080//", ObsWebSocketUrl = "http://nope", UpdateMode = "weekly", CaptionThreshold = 0.5, StartWithWindows = true, CaptionMicrophone = "mic-2" };
            config.DeviceToken = "device-secret";
            ConfigStore.Save(config);
            // The token is saved only in protected form, so the plain value must not appear in the
            // file, yet it loads back intact.
            Assert.DoesNotContain("device-secret", File.ReadAllText(ConfigStore.ConfigPath));
            Assert.NotEqual("", config.DeviceTokenProtected);

            var loaded = ConfigStore.Load();
            Assert.Equal("http://127.0.0.1:5080", loaded.ServiceBaseUrl);
            Assert.Equal("ws://127.0.0.1:4455", loaded.ObsWebSocketUrl);
            Assert.Equal("notify", loaded.UpdateMode);
            Assert.Equal(0.1, loaded.CaptionThreshold);
            Assert.Equal("mic-2", loaded.CaptionMicrophone);
            Assert.Equal("device-secret", loaded.DeviceToken);
            Assert.True(loaded.StartWithWindows);

            loaded.StartWithWindows = false;
            ConfigStore.Save(loaded);
            Assert.False(ConfigStore.Load().StartWithWindows);
        }

        [Fact]
        public void UpdaterRefusesBadArgumentsAndHash()
        {
            MethodInfo main = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalteTra.Updater.exe")).EntryPoint;
            Func<string[], int> run = args => (int)main.Invoke(null, new object[] { args });
            string installer = Path.GetTempFileName();
            File.WriteAllText(installer, "installer");
            string hash;
            // Uppercase hex without dashes, the form passed to the updater as its third argument.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(installer))).Replace("-", "");
            // Exit code 2 covers a missing hash or a first argument that is not a number. Exit
            // code 3 covers a wrong hash, a shortened hash or a missing installer file.
            Assert.Equal(2, run(new[] { "1", installer }));
            Assert.Equal(2, run(new[] { "pid", installer, hash }));
            Assert.Equal(3, run(new[] { "1", installer, new string('0', 64) }));
            Assert.Equal(3, run(new[] { "1", installer, hash.Substring(2) }));
            Assert.Equal(3, run(new[] { "1", installer + ".missing", hash }));
        }
    }
}
