/*
 * Tests the now-playing report built from a JSON list of media sessions, which the constructor
 * writes to a temporary file and points ZALTETRA_MEDIA_SESSIONS at. Report builds a fresh
 * NowPlayingService for each call and runs Update before Report, so the sessions file must be in
 * place before every call. The tests check three things: the session named by "current" is
 * followed unless NowPlayingApp names another one, the texts shown when the feature is off or
 * nothing plays, and the track carried in the bridge's poll. Dispose clears the variable and
 * deletes the file, because environment variables are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    public sealed class NowPlayingTests : IDisposable
    {
        private readonly string sessions = Path.GetTempFileName();

        public NowPlayingTests()
        {
            // The first session is marked current and is playing. The second is paused, so
            // choosing it later yields a false "playing" value and a paused message.
            File.WriteAllText(sessions, "{\"current\":\"Spotify.exe\",\"sessions\":[{\"app\":\"Spotify.exe\",\"title\":\"Кукушка\",\"artist\":\"Кино\",\"status\":\"Playing\"},{\"app\":\"Chrome\",\"title\":\"Lo-fi beats\",\"artist\":\"ChilledCow\",\"status\":\"Paused\"}]}");
            Environment.SetEnvironmentVariable("ZALTETRA_MEDIA_SESSIONS", sessions);
        }

        public void Dispose() { Environment.SetEnvironmentVariable("ZALTETRA_MEDIA_SESSIONS", null); File.Delete(sessions); }

        private static Dictionary<string, object> Report(AppConfig config)
        {
            // The service is disposed after each report, so every call to this helper reads the
            // sessions file anew.
            using (var service = new NowPlayingService(config)) { service.Update(); return service.Report(); }
        }

        [Fact]
        public void FollowsTheCurrentSessionOrTheChosenApplication()
        {
            var config = new AppConfig { NowPlayingEnabled = true };
            var current = Report(config);
            Assert.Equal(new object[] { "Кукушка", "Кино", "Spotify.exe", true }, new[] { current["title"], current["artist"], current["app"], current["playing"] });
            config.NowPlayingApp = "Chrome";
            // With NowPlayingApp set, the report follows that session even though "current" in the
            // file still names the other application.
            var chosen = Report(config);
            Assert.Equal(new object[] { "Lo-fi beats", "ChilledCow", false, "«Chrome» на паузе" }, new[] { chosen["title"], chosen["artist"], chosen["playing"], chosen["message"] });
            // Applications lists the application of every session in file order, here both
            // entries.
            Assert.Equal(new[] { "Spotify.exe", "Chrome" }, new NowPlayingService(config).Applications());
        }

        [Fact]
        public void SwitchedOffCarriesNoTrack()
        {
            var report = Report(new AppConfig { NowPlayingEnabled = false });
            Assert.Equal(false, report["enabled"]);
            Assert.Equal("", report["title"]);
            Assert.Equal("Передача названия трека выключена", report["message"]);
        }

        [Fact]
        public void NoSessionMeansNothingPlays()
        {
            // When the chosen application has no session, the title is empty and the message names
            // that application.
            var gone = Report(new AppConfig { NowPlayingEnabled = true, NowPlayingApp = "Winamp" });
            Assert.Equal("", gone["title"]);
            Assert.Equal("«Winamp» сейчас ничего не играет", gone["message"]);
            // Rewriting the shared file partway through the test works because each Report call
            // builds a new service that reads the file again.
            File.WriteAllText(sessions, "{\"sessions\":[]}");
            Assert.Equal("Сейчас ничего не играет", Report(new AppConfig { NowPlayingEnabled = true })["message"]);
        }

        [Fact]
        public void EveryPollCarriesTheTrack()
        {
            using (var studio = StandIn.Studio("{}"))
            {
                // Nothing serves port 9 here, so OBS stays unreachable, yet the poll must still
                // carry the track.
                var config = new AppConfig { ServiceBaseUrl = studio.Url, ObsWebSocketUrl = "ws://127.0.0.1:9", NowPlayingEnabled = true };
                config.Normalize();
                using (var bridge = new BridgeService(config))
                {
                    bridge.PairAsync("ABC-234").Wait();
                    bridge.Start();
                    Func<Dictionary<string, object>> sent = () => (Dictionary<string, object>)((Dictionary<string, object>)studio.Control("/control/state")["lastPoll"])["nowPlaying"];
                    // Polls run in the background after Start, so the test waits for at least one
                    // poll before reading it.
                    StandIn.Until(() => (int)studio.Control("/control/state")["polls"] > 0, "a poll");
                    Assert.Equal("Кукушка", sent()["title"]);
                    Assert.Equal("Кино", sent()["artist"]);
                }
            }
        }
    }
}
