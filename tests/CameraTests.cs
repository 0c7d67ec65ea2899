using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    /// <summary>
    /// The avatar by camera, with the stand-in motion-capture module in place.
    /// </summary>
    public sealed class CameraTests : IDisposable
    {
        private readonly StandIn studio = StandIn.Studio("{}");
        private readonly AppConfig config;
        private readonly AvatarService avatar;
        private readonly List<string> errors = new List<string>();
        private readonly string input = Path.GetTempFileName();

        public CameraTests()
        {
            config = new AppConfig { ServiceBaseUrl = studio.Url, AvatarInputMode = "camera", AvatarCameraKey = "stand-in:camera", AvatarTrackHands = true, AvatarTrackBody = true };
            config.Normalize();
            string module = Path.Combine(ConfigStore.DirectoryPath, "avatar-tracking", "0.64.1");
            // The module folder is replaced by a fresh copy every time, because
            // ModuleIsVerifiedAndListsCameras overwrites its module.json and gets the folder
            // deleted.
            if (Directory.Exists(module)) Directory.Delete(module, true);
            Copy(Path.Combine(StandIn.Root, "bin", "stubs", "AvatarTracking", "0.64.1"), module);
            avatar = new AvatarService(config);
            avatar.InstallAsync(CancellationToken.None, false).Wait();
            // The handler is registered after the install, so only messages from the test's own
            // steps are collected; the lock pairs with the locked reads in the tests.
            avatar.Changed += (message, error) => { if (error) lock (errors) errors.Add(message); };
        }

        public void Dispose() { avatar.Dispose(); studio.Dispose(); File.Delete(input); Environment.SetEnvironmentVariable("ZALTETRA_TRACKING_INPUT", null); }

        /// <summary>
        /// Copies a folder tree recursively; File.Copy throws on a file that already exists, which
        /// the delete before the call rules out.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from)) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        private Dictionary<string, object> State()
        {
            // Fetches and parses the host's state JSON, resolving "state" against the avatar's
            // Url.
            using (var http = new HttpClient()) return (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(http.GetStringAsync(new Uri(new Uri(avatar.Url), "state")).Result);
        }

        [Fact]
        public void ModuleIsVerifiedAndListsCameras()
        {
            avatar.InstallAsync(CancellationToken.None, true).Wait();
            var cameras = avatar.Tracking.DevicesAsync(CancellationToken.None).Result;
            Assert.Equal(new[] { "stand-in:camera", "stand-in:obs-virtual" }, cameras.Select(camera => camera.Key));
            Assert.True(cameras[1].Virtual);

            // Writing an older version into module.json makes the next install refuse the module
            // and delete its folder.
            File.WriteAllText(Path.Combine(avatar.Tracking.DirectoryPath, "module.json"), "{\"version\":\"0.63.0\"}");
            Assert.Equal("Неверная версия захвата движений.", Assert.Throws<AggregateException>(() => avatar.InstallAsync(CancellationToken.None, true).Wait()).InnerException.Message);
            Assert.False(Directory.Exists(avatar.Tracking.DirectoryPath));
        }

        [Fact]
        public void SessionFramesReachTheStateSanitized()
        {
            avatar.StartAsync("Микрофон стенда (WAV)").Wait();
            // A session hands the camera to the avatar; stopping the session returns usage to
            // None.
            Assert.Equal(AvatarTracking.CameraUsage.Avatar, avatar.Tracking.Usage);
            Dictionary<string, object> tracking = null;
            StandIn.Until(() => (tracking = State()["tracking"] as Dictionary<string, object>) != null, "motion in the state");
            // The face carries a head of three values, and the pose carries 33 world points.
            Assert.Equal(3, ((object[])((Dictionary<string, object>)tracking["face"])["head"]).Length);
            // Of the module's two hands only the confident one is kept.
            Assert.Equal("Left", ((Dictionary<string, object>)((object[])tracking["hands"]).Single())["side"]);
            Assert.Equal(33, ((object[])((Dictionary<string, object>)tracking["pose"])["world"]).Length);
            avatar.StopAsync().Wait();
            Assert.Equal(AvatarTracking.CameraUsage.None, avatar.Tracking.Usage);
        }

        [Fact]
        public void CameraCheckEndsAMinuteAfterItsOwnStart()
        {
            var messages = new List<string>();
            // Records every message, errors or not, so that the last one can be checked.
            avatar.Changed += (message, error) => { lock (messages) messages.Add(message); };
            // The timing starts at the first check, because the wait below is measured from that
            // start.
            var first = System.Diagnostics.Stopwatch.StartNew();
            avatar.StartCameraAsync("Микрофон стенда (WAV)", false, true, CancellationToken.None).Wait();
            Assert.Equal(AvatarTracking.CameraUsage.Check, avatar.Tracking.Usage);
            avatar.StopAsync().Wait();
            Thread.Sleep(5000);
            // The first check starts at about 0 s and is stopped; the second starts about 5 s
            // later, so its minute ends near 65 s.
            avatar.StartCameraAsync("Микрофон стенда (WAV)", false, true, CancellationToken.None).Wait();
            // The first check's minute passes; the second check goes on until its own.
            Thread.Sleep(Math.Max(0, 62000 - (int)first.ElapsedMilliseconds));
            // Sleeping until 62 s after the first start puts the test past the first check's
            // minute but before the second's, so the check must still be on; the poll is then
            // given a limit of 10 to see it end.
            Assert.True(avatar.Checking);
            StandIn.Until(() => !avatar.Checking, "the second check's minute", 10);
            // The last message must be the check's own stop notice, and the camera must be
            // released.
            lock (messages) Assert.Equal("Проверка камеры остановлена.", messages.Last());
            Assert.Equal(AvatarTracking.CameraUsage.None, avatar.Tracking.Usage);
        }

        [Fact]
        public void StartDuringTheCameraCheckKeepsTheCamera()
        {
            // «Начать» is pressed as the check's first picture arrives.
            int once = 0;
            // Interlocked.Exchange lets only the first preview image call StartAsync, even if more
            // images arrive while that call runs.
            avatar.Tracking.Preview += image => { if (Interlocked.Exchange(ref once, 1) == 0) avatar.StartAsync("Микрофон стенда (WAV)").Wait(); };
            avatar.StartCameraAsync("Микрофон стенда (WAV)", false, true, CancellationToken.None).Wait();
            // Starting the session from inside the check must leave it running, with the camera
            // handed to the avatar and no error reported.
            Assert.True(avatar.Running);
            Assert.Equal(AvatarTracking.CameraUsage.Avatar, avatar.Tracking.Usage);
            StandIn.Until(() => State()["tracking"] != null, "motion in the state");
            lock (errors) Assert.Empty(errors);
        }

        [Fact]
        public void StalledCameraIsStoppedAndTheSessionEnds()
        {
            File.WriteAllLines(input, new[] { "{\"face\":{\"head\":[0.1,0.2,0.3]}}", "{\"stall\":true}" });
            Environment.SetEnvironmentVariable("ZALTETRA_TRACKING_INPUT", input);
            avatar.StartAsync("Микрофон стенда (WAV)").Wait();
            StandIn.Until(() => !avatar.Running, "the stall", 20);
            // Exactly one error must be reported; it names the stall and tells the user to press
            // «Начать».
            lock (errors) Assert.Equal("Камера зависла. Захват остановлен; нажмите «Начать», чтобы подключить её снова.", errors.Single());
            Assert.False(avatar.Tracking.Running);
        }

        [Fact]
        public void WorkerErrorEndsTheSessionWithItsDiagnostic()
        {
            // Two face frames, then an error line whose text must surface both in the stop message
            // and in LastDiagnostic.
            File.WriteAllLines(input, new[] { "{\"face\":{\"head\":[0.1,0.2,0.3]}}", "{\"face\":{\"head\":[0.1,0.2,0.3]}}", "{\"error\":\"Камера отключена\"}" });
            Environment.SetEnvironmentVariable("ZALTETRA_TRACKING_INPUT", input);
            avatar.StartAsync("Микрофон стенда (WAV)").Wait();
            StandIn.Until(() => !avatar.Running, "the error");
            lock (errors) Assert.Equal("Захват движений остановлен: Камера отключена", errors.Single());
            Assert.Contains("Ошибка: Камера отключена", avatar.Tracking.LastDiagnostic);
        }
    }
}
