using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    public sealed class CaptionTests : IDisposable
    {
        private readonly StandIn studio = StandIn.Studio("{}");
        private readonly AppConfig config;
        private readonly string phrases = Path.GetTempFileName();
        /// <summary>
        /// The folder where the tests look for installed versions and for the captions.zip.part
        /// download.
        /// </summary>
        private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoTo", "Captions");

        public CaptionTests()
        {
            // Starting without this folder means no module is installed and no partial download is
            // left over from another test.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            config = new AppConfig { ServiceBaseUrl = studio.Url };
            config.Normalize();
            // Pairing happens before any CaptionService is built, with the same code the other
            // test files pair with.
            using (var api = new ApiClient(config)) api.PairAsync("ABC-234", CancellationToken.None).Wait();
            Environment.SetEnvironmentVariable("ZALTETRA_CAPTIONS_INPUT", phrases);
            Environment.SetEnvironmentVariable("ZALTETRA_CAPTIONS_PACE", "0.1");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZALTETRA_CAPTIONS_INPUT", null);
            Environment.SetEnvironmentVariable("ZALTETRA_CAPTIONS_PACE", null);
            File.Delete(phrases);
            studio.Dispose();
        }

        private List<Dictionary<string, object>> Captions() { return ((object[])studio.Control("/control/state")["captions"]).Cast<Dictionary<string, object>>().ToList(); }

        [Fact]
        public void InstallsFromTheStudioAndRefusesABrokenDownload()
        {
            // A v0.60.4 folder with an empty module.json plays an earlier install, so
            // UpdateAvailable is true before anything is downloaded, and the folder must survive
            // the failed installs.
            string old = Path.Combine(root, "v0.60.4");
            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "module.json"), "{}");
            using (var captions = new CaptionService(config))
            {
                Assert.True(captions.UpdateAvailable);
                studio.Control("/control/captions", "{\"module\":\"corrupt\"}");
                // A corrupt archive is refused: nothing counts as installed and the earlier folder
                // stays.
                Assert.Equal("Модуль субтитров повреждён. Скачайте установщик заново.", Assert.Throws<AggregateException>(() => captions.InstallAsync(CancellationToken.None).Wait()).InnerException.Message);
                Assert.False(captions.Installed);
                Assert.True(Directory.Exists(old));

                // A download cut short is kept and resumed from where it stopped.
                studio.Control("/control/captions", "{\"module\":\"short\"}");
                Assert.Equal("Загрузка модуля субтитров не завершилась.", Assert.Throws<AggregateException>(() => captions.InstallAsync(CancellationToken.None).Wait()).InnerException.Message);
                // The short mode stops 100 bytes before the end, so the part file holds
                // CaptionsSizeBytes − 100 bytes for the next install to resume from.
                Assert.Equal(BridgeRuntime.CaptionsSizeBytes - 100, new FileInfo(Path.Combine(root, "captions.zip.part")).Length);
                studio.Control("/control/captions", "{\"module\":\"good\"}");
                // With the good download the module installs, the earlier version folder is
                // removed and no captions.zip is left behind.
                captions.InstallAsync(CancellationToken.None).Wait();
                Assert.True(captions.Installed);
                Assert.False(Directory.Exists(old));
                Assert.False(File.Exists(Path.Combine(root, "captions.zip")));
                Assert.Equal(new[] { "stand-in:phrases", "stand-in:phrases:compat" }, captions.GetMicrophonesAsync().Result.Select(mic => mic.Key));
            }

            // A window opened with the module installed lists its microphones by itself.
            using (var bridge = new BridgeService(config))
            using (var updates = new UpdateService(config))
            using (var form = new MainForm(bridge, updates))
            {
                form.Show();
                // The combo box is a private field, read by reflection; DoEvents pumps the
                // window's messages so that the list the window fills by itself can appear.
                var microphones = (System.Windows.Forms.ComboBox)typeof(MainForm).GetField("captionMicrophone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
                StandIn.Until(() => { System.Windows.Forms.Application.DoEvents(); return microphones.Items.Count == 2; }, "the microphone list");
                form.AllowClose = true;
                form.Close();
            }
        }

        [Fact]
        public void PhrasesReachTheStudioInOneSessionUntilStopped()
        {
            // An empty line ends a phrase, so these five lines give two texts: «Привет всем» and
            // «второй раз».
            File.WriteAllLines(phrases, new[] { "Привет", "всем", "", "второй раз", "" });
            using (var captions = new CaptionService(config))
            {
                captions.InstallAsync(CancellationToken.None).Wait();
                var messages = new List<string>();
                captions.Changed += (message, error) => { lock (messages) messages.Add(message); };
                // The microphone check must end with a message that a voice is heard before
                // capture is started.
                captions.CheckMicrophoneAsync("stand-in:phrases").Wait();
                lock (messages) Assert.Equal("Микрофон работает: голос слышно. Можно нажимать «Начать».", messages.Last());

                captions.StartAsync("stand-in:phrases").Wait();
                Assert.True(captions.Running);
                // Only items whose action is "text" are counted, since the studio may receive
                // other caption actions too.
                StandIn.Until(() => Captions().Count(item => (string)item["action"] == "text") == 2, "two phrases");
                captions.StopAsync().Wait();
                Assert.False(captions.Running);
                var texts = Captions().Where(item => (string)item["action"] == "text").ToList();
                Assert.Equal(new[] { "Привет всем", "второй раз" }, texts.Select(item => (string)item["text"]));
                // Both texts must share one session_id and carry increasing sequence numbers.
                Assert.Single(texts.Select(item => item["session_id"]).Distinct());
                Assert.True(Convert.ToInt64(texts[1]["sequence"]) > Convert.ToInt64(texts[0]["sequence"]));
            }
        }

        [Fact]
        public void WorkerErrorStopsCaptionsWithItsMessage()
        {
            File.WriteAllLines(phrases, new[] { "Привет", "!AUDIO_NO_BUFFERS" });
            using (var captions = new CaptionService(config))
            {
                captions.InstallAsync(CancellationToken.None).Wait();
                var errors = new List<string>();
                captions.Changed += (message, error) => { if (error) lock (errors) errors.Add(message); };
                captions.StartAsync("stand-in:phrases").Wait();
                // After the stop, the test waits for the error, which must begin with the worker's
                // code.
                StandIn.Until(() => !captions.Running, "the stop");
                StandIn.Until(() => { lock (errors) return errors.Count > 0; }, "the message");
                lock (errors) Assert.StartsWith("Захват звука остановился: AUDIO_NO_BUFFERS.", errors.Single());
                // An empty microphone key is refused, even after the error stop.
                Assert.Equal("Выберите микрофон.", Assert.Throws<AggregateException>(() => captions.StartAsync("").Wait()).InnerException.Message);
            }
        }
    }
}
