using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    public sealed class TranslationTests : IDisposable
    {
        private readonly StandIn studio = StandIn.Studio("{}");
        private readonly AppConfig config;
        private readonly CaptionService captions;
        private readonly List<string> messages = new List<string>();

        public TranslationTests()
        {
            // Removing both the plain and the GPU folders makes every test start with the module
            // uninstalled.
            foreach (string folder in new[] { Path.Combine(ConfigStore.DirectoryPath, "Translation"), Path.Combine(ConfigStore.DirectoryPath, "TranslationGpu") })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            config = new AppConfig { ServiceBaseUrl = studio.Url };
            config.Normalize();
            using (var api = new ApiClient(config)) api.PairAsync("ABC-234", CancellationToken.None).Wait();
            captions = new CaptionService(config);
            captions.InstallAsync(CancellationToken.None).Wait();
            // Handlers may run on worker threads, so messages is locked both when written and when
            // read.
            captions.Translation.Changed += (message, error) => { lock (messages) messages.Add((error ? "error: " : "") + message); };
        }

        public void Dispose() { captions.Dispose(); studio.Dispose(); Environment.SetEnvironmentVariable("ZALTETRA_TRANSLATION_ERROR", null); }

        private string Last() { lock (messages) return messages.Last(); }

        [Fact]
        public void InstallsFromTheShippedPartsAndPassesTheProbe()
        {
            captions.Translation.InstallAsync(false, CancellationToken.None).Wait();
            // After a plain install the last message is the probe notice, and only the non-GPU
            // part counts as installed.
            Assert.Equal("Проверяем перевод на английский. После проверки он будет готов к запуску.", Last());
            Assert.True(captions.Translation.Installed);
            Assert.False(captions.Translation.GpuInstalled);
            captions.Translation.InstallAsync(true, CancellationToken.None).Wait();
            Assert.True(captions.Translation.GpuInstalled);
            // The shipped archive must not remain in Modules once both installs are done.
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules", "0.61.0.zip")));
            captions.Translation.CheckAsync(CancellationToken.None).Wait();
            Assert.Equal("Перевод на английский работает.", Last());
        }

        [Fact]
        public void CaptionPhrasesAreFollowedByTheirTranslation()
        {
            string phrases = Path.GetTempFileName();
            // The two non-empty lines end up as segments of a single phrase, which is translated
            // as a whole.
            File.WriteAllLines(phrases, new[] { "Спасибо", "всем", "" });
            Environment.SetEnvironmentVariable("ZALTETRA_CAPTIONS_INPUT", phrases);
            Environment.SetEnvironmentVariable("ZALTETRA_CAPTIONS_PACE", "0.1");
            try
            {
                captions.Translation.InstallAsync(false, CancellationToken.None).Wait();
                config.TranslationEnabled = true;
                captions.StartAsync("stand-in:phrases").Wait();
                // Heartbeats are filtered out, so only the text and its translation are counted.
                Func<List<Dictionary<string, object>>> sent = () => ((object[])studio.Control("/control/state")["captions"]).Cast<Dictionary<string, object>>().Where(item => (string)item["action"] != "heartbeat").ToList();
                StandIn.Until(() => sent().Count == 2, "the phrase and its translation");
                captions.StopAsync().Wait();
                var items = sent();
                Assert.Equal(new[] { "text", "translation" }, items.Select(item => (string)item["action"]));
                Assert.Equal("Thank you everyone", items[1]["text"]);
                // The translation reuses the phrase_id of the text it translates.
                Assert.Equal(items[0]["phrase_id"], items[1]["phrase_id"]);
                Assert.Equal(new[] { "Спасибо", "всем" }, ((object[])items[1]["segments"]).Cast<Dictionary<string, object>>().Select(segment => (string)segment["original"]));
                // The first runtime message of the run names the processor and the thread limit in
                // use.
                Assert.Equal("Перевод на английский · процессор, до 2 потоков", messages.First(message => message.StartsWith("Перевод на английский ·")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ZALTETRA_CAPTIONS_INPUT", null);
                Environment.SetEnvironmentVariable("ZALTETRA_CAPTIONS_PACE", null);
                File.Delete(phrases);
            }
        }

        [Fact]
        public void WorkerErrorIsShownWithItsMessageAndDiagnostic()
        {
            captions.Translation.InstallAsync(false, CancellationToken.None).Wait();
            Environment.SetEnvironmentVariable("ZALTETRA_TRANSLATION_ERROR", "VC_RUNTIME_MISSING");
            // An install whose self-test fails shows the same message, and the installed module stays.
            captions.Translation.InstallAsync(false, CancellationToken.None).Wait();
            Assert.Equal("error: " + TranslationService.FailureMessage("VC_RUNTIME_MISSING"), Last());
            Assert.True(captions.Translation.Installed);
            captions.Translation.CheckAsync(CancellationToken.None).Wait();
            Assert.Equal("error: " + TranslationService.FailureMessage("VC_RUNTIME_MISSING"), Last());
            Assert.Equal("VC_RUNTIME_MISSING", captions.Translation.LastErrorCode);
            Assert.Contains("Stage: load", captions.Translation.LastDiagnostic);

            // In a captions run, a phrase after the worker's error keeps that error shown and copied.
            config.TranslationEnabled = true;
            captions.Translation.Start("session");
            StandIn.Until(() => captions.Translation.LastErrorCode == "VC_RUNTIME_MISSING", "the worker's error");
            // The pause lets the worker's error settle before the phrase is queued; afterwards the
            // error, its diagnostic and the shown message must all stay as they were.
            Thread.Sleep(500);
            captions.Translation.Enqueue("phrase-1", "Привет");
            Assert.Equal("VC_RUNTIME_MISSING", captions.Translation.LastErrorCode);
            Assert.Contains("Stage: load", captions.Translation.LastDiagnostic);
            Assert.Equal("error: " + TranslationService.FailureMessage("VC_RUNTIME_MISSING"), Last());
        }
    }
}
