using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    public class StudioTests
    {
        /// <summary>
        /// The sample scene shipped with the studio stub, read afresh for each test.
        /// </summary>
        private static string Scene { get { return File.ReadAllText(Path.Combine(StandIn.Root, "stubs", "StudioService", "scene.json")); } }

        private static AppConfig Config(StandIn studio, StandIn obs = null)
        {
            var config = new AppConfig { ServiceBaseUrl = studio.Url, ObsWebSocketUrl = obs == null ? "ws://127.0.0.1:9" : "ws://127.0.0.1:" + obs.Port };
            config.Normalize();
            return config;
        }

        private static object[] Results(StandIn studio) { return (object[])studio.Control("/control/state")["results"]; }

        [Fact]
        public void PairingTakesTheCodeAndRefusesOthers()
        {
            using (var studio = StandIn.Studio(Scene))
            using (var bridge = new BridgeService(Config(studio)))
            {
                // A malformed code fails the format check, and a well-formed unknown code is
                // refused by the studio; neither one pairs the bridge.
                var format = Assert.Throws<AggregateException>(() => bridge.PairAsync("AB-12").Wait());
                Assert.Equal("Введите код вида ABC-234", format.InnerException.Message);
                var refused = Assert.Throws<AggregateException>(() => bridge.PairAsync("XYZ-999").Wait());
                Assert.Equal("Код не найден или устарел. Создайте новый код в Студии.", refused.InnerException.Message);
                Assert.False(bridge.IsPaired);

                // A code with surrounding spaces and in lower case still pairs.
                bridge.PairAsync(" abc-234 ").Wait();
                Assert.True(bridge.IsPaired);
                Assert.StartsWith("device-", bridge.Config.DeviceId);
                Assert.Equal("streamer-local", bridge.Config.StreamerKey);
            }
        }

        [Fact]
        public void PollTurnsTheSceneIntoFramesAndAnswersCommands()
        {
            using (var studio = StandIn.Studio(Scene))
            using (var obs = StandIn.Obs())
            using (var bridge = new BridgeService(Config(studio, obs)))
            {
                List<FrameDescriptor> frames = null;
                bridge.FramesChanged += value => frames = value;
                bridge.PairAsync("ABC-234").Wait();
                studio.Control("/control/commands", "{\"actionId\":\"launch-rockets\",\"commandId\":\"c1\"}");
                // A negative expiry queues a command that has already expired, so only the
                // unsupported command should produce a result.
                studio.Control("/control/commands", "{\"actionId\":\"refresh-widget\",\"commandId\":\"late\",\"expiresInSeconds\":-30}");
                bridge.Start();
                // Waiting for exactly one result also confirms that the expired command was not
                // answered.
                StandIn.Until(() => frames != null && Results(studio).Length == 1, "frames and a result");

                Assert.Equal(new[] { "game", "cam", "guest" }, frames.Select(frame => frame.Id));
                // All three frames are reported, but GetActiveFrames returns only the first two;
                // the third has its activity flag off.
                Assert.Equal(new[] { "game", "cam" }, bridge.GetActiveFrames().Select(frame => frame.Id));
                var camera = frames[1];
                Assert.True(camera.Camera && camera.VisibleInOverlay);
                Assert.Equal("circle", camera.Shape);
                Assert.Equal(6, camera.Inset);
                Assert.False(frames[2].ActivityActive);
                // The camera frame gets a binding in the config under the keys talk and cam.
                Assert.NotNull(bridge.Config.FindBinding("talk", "cam"));

                var result = (Dictionary<string, object>)Results(studio)[0];
                Assert.Equal("c1", result["commandId"]);
                Assert.Equal(false, result["ok"]);
                Assert.Equal("Эта команда не поддерживается установленной версией Bridge", result["message"]);
                // The connected status can arrive after the frames, so the test waits for it
                // separately.
                StandIn.Until(() => bridge.GetStatus().ServiceState == "connected", "connected status");
                var poll = (Dictionary<string, object>)studio.Control("/control/state")["lastPoll"];
                Assert.Equal("connected", ((Dictionary<string, object>)poll["obs"])["state"]);
            }
        }

        [Fact]
        public void RedeliveredCommandRunsOnceAndItsResultIsSentAgain()
        {
            using (var studio = StandIn.Studio(Scene))
            using (var obs = StandIn.Obs())
            using (var bridge = new BridgeService(Config(studio, obs)))
            {
                bridge.PairAsync("ABC-234").Wait();
                bridge.Start();
                // The same command id is queued twice, and the second delivery waits until the
                // first result is recorded.
                studio.Control("/control/commands", "{\"actionId\":\"refresh-widget\",\"commandId\":\"r1\"}");
                StandIn.Until(() => Results(studio).Length == 1, "the first result");
                studio.Control("/control/commands", "{\"actionId\":\"refresh-widget\",\"commandId\":\"r1\"}");
                StandIn.Until(() => Results(studio).Length == 2, "the replayed result");

                var results = Results(studio).Cast<Dictionary<string, object>>().ToArray();
                Assert.Equal(results[0]["message"], results[1]["message"]);
                Assert.Equal(true, results[1]["ok"]);
                Assert.Single((object[])obs.ObsState()["presses"]);
            }
        }

        [Fact]
        public void RevokedDeviceDropsItsToken()
        {
            using (var studio = StandIn.Studio(Scene))
            using (var bridge = new BridgeService(Config(studio)))
            {
                var states = new List<string>();
                // StatusChanged can fire from the poll thread, so the list is locked both when it
                // is written and when it is read.
                bridge.StatusChanged += status => { lock (states) states.Add(status.ServiceState + ": " + status.ServiceMessage); };
                bridge.PairAsync("ABC-234").Wait();
                bridge.Start();
                StandIn.Until(() => bridge.GetStatus().ServiceState == "connected", "the first poll");
                // After revocation the next poll is refused with 401; the bridge then unpairs and
                // clears the saved token.
                studio.Control("/control/revoke", "{}");
                // The token is dropped just before the status is raised, so wait for the status.
                StandIn.Until(() => { lock (states) return states.Contains("error: Подключение отозвано. Создайте новый код в Студии"); }, "the 401");
                Assert.False(bridge.IsPaired);
                Assert.Equal("", ConfigStore.Load().DeviceToken);
            }
        }
    }
}
