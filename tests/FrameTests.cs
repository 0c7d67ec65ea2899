using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    /// <summary>
    /// The studio's scene (a plain "game" frame at 40,60 1280x720 and a circular "cam" frame at
    /// 1380,60 480x360 with a 6 px inset) placed into the OBS stand-in's collection.
    /// </summary>
    public sealed class FrameTests : IDisposable
    {
        /// <summary>
        /// Only the exact text "width": 1920, "height": 1080 is replaced; if scene.json is written
        /// differently, the canvas stays as it was and the doubled numbers below fail.
        /// </summary>
        private readonly StandIn studio = StandIn.Studio(File.ReadAllText(Path.Combine(StandIn.Root, "stubs", "StudioService", "scene.json")).Replace("\"width\": 1920, \"height\": 1080", "\"width\": 960, \"height\": 540"));
        private readonly StandIn obs = StandIn.Obs();
        private readonly BridgeService bridge;

        public FrameTests()
        {
            var config = new AppConfig { ServiceBaseUrl = studio.Url, ObsWebSocketUrl = "ws://127.0.0.1:" + obs.Port };
            config.Normalize();
            bridge = new BridgeService(config);
            bridge.PairAsync("ABC-234").Wait();
            bridge.Start();
            // The tests act only once the bridge has the studio's frames and a connected OBS.
            StandIn.Until(() => bridge.GetFrames().Count == 3 && bridge.GetStatus().Obs.State == "connected", "frames and OBS");
        }

        public void Dispose() { bridge.Dispose(); obs.Dispose(); studio.Dispose(); }

        /// <summary>
        /// The binding is changed in place inside bridge.Config. ApplyFrameAsync places a frame
        /// whatever its Enabled is; that flag gates only the apply-frame-layout action, as the
        /// tests below show.
        /// </summary>
        private FrameBinding Bind(string frame, string source, bool enabled)
        {
            var binding = bridge.Config.FindBinding("talk", frame);
            binding.SceneName = "Эфир"; binding.SourceName = source; binding.Enabled = enabled;
            return binding;
        }

        private List<Dictionary<string, object>> Items(string scene)
        {
            // SingleOrDefault gives null for a scene missing from the collection, which the tests
            // use to check that a helper scene was removed.
            var found = ((object[])obs.ObsState()["scenes"]).Cast<Dictionary<string, object>>().SingleOrDefault(item => (string)item["name"] == scene);
            return found == null ? null : ((object[])found["items"]).Cast<Dictionary<string, object>>().ToList();
        }

        private Dictionary<string, object> Item(string scene, string source) { return Items(scene).Single(item => (string)item["source"] == source); }
        private static double Value(Dictionary<string, object> item, string key) { return Convert.ToDouble(((Dictionary<string, object>)item["transform"])[key]); }

        [Fact]
        public void PlainFrameIsPlacedScaledAndRestored()
        {
            Bind("game", "Игра", false);
            Assert.Equal("Рамки размещены в OBS: 1", bridge.ApplyFrameAsync("talk", "game").Result);
            // The game frame at 40, 60 with size 1280x720 in the studio must come out at 80, 120
            // with size 2560x1440 in OBS.
            var game = Item("Эфир", "Игра");
            // The studio canvas is 960x540 and OBS's 1920x1080, so everything doubles.
            Assert.Equal(new[] { 80.0, 120.0, 2560.0, 1440.0 }, new[] { Value(game, "positionX"), Value(game, "positionY"), Value(game, "boundsWidth"), Value(game, "boundsHeight") });
            Assert.Equal("OBS_BOUNDS_SCALE_INNER", ((Dictionary<string, object>)game["transform"])["boundsType"]);
            // The transform from before placement is saved to disk and read back here with
            // ConfigStore.Load; its positionX of 0 is what restore puts back.
            var saved = ConfigStore.Load().SavedTransforms.Single();
            Assert.Equal("Игра", saved.SourceName);
            Assert.Contains("\"positionX\":0", saved.TransformJson);

            // Restoring puts back the saved position, drops the bounds and empties
            // SavedTransforms.
            Assert.Equal("Исходное расположение возвращено: 1", bridge.RunActionAsync("restore-frame-layout").Result);
            game = Item("Эфир", "Игра");
            Assert.Equal(0, Value(game, "positionX"));
            Assert.Equal("OBS_BOUNDS_NONE", ((Dictionary<string, object>)game["transform"])["boundsType"]);
            Assert.Empty(bridge.Config.SavedTransforms);
        }

        [Fact]
        public void CameraFrameGoesThroughAMaskedHelperSceneAndBack()
        {
            var binding = Bind("cam", "Вебкамера", true);
            binding.CameraFit = "cover"; binding.CameraZoom = 150;
            Assert.Equal("Рамки размещены в OBS: 1", bridge.ApplyFrameAsync("talk", "cam").Result);

            var placement = bridge.Config.CameraPlacements.Single();
            // A finished placement is marked Committed; the camera now lives in a helper scene
            // named after the source, and the source itself is hidden in Эфир.
            Assert.True(placement.Committed);
            Assert.Equal("ФИ · Камера — Вебкамера", placement.HelperScene);
            Assert.Equal(false, Item("Эфир", "Вебкамера")["enabled"]);
            var helper = Item("Эфир", placement.HelperScene);
            // The helper sits at the inner corner of the camera frame: (1380 + 6) × 2 = 2772 and
            // (60 + 6) × 2 = 132.
            Assert.Equal(new[] { 2772.0, 132.0 }, new[] { Value(helper, "positionX"), Value(helper, "positionY") });
            // The camera area is (480 - 12) x (360 - 12) studio pixels, doubled: the crop leaves it.
            Assert.Equal(new[] { 1920.0 - 936, 1080.0 - 696 }, new[] { Value(helper, "cropRight"), Value(helper, "cropBottom") });
            // The helper scene holds only the camera. 936/1280 ≈ 0.731 and 696/720 ≈ 0.967, so
            // cover takes the larger factor and the zoom makes the scale about 1.45.
            var child = Items(placement.HelperScene).Single();
            // Cover fills 936x696 with the 1280x720 camera: max(936/1280, 696/720) * 150%.
            Assert.Equal(696.0 / 720 * 1.5, Value(child, "scaleX"), 6);
            var scene = ((object[])obs.ObsState()["scenes"]).Cast<Dictionary<string, object>>().Single(item => (string)item["name"] == placement.HelperScene);
            // The helper scene carries a single filter, whose settings point at a mask image
            // written to disk; the file name carries the 936x696 area.
            var mask = (Dictionary<string, object>)((Dictionary<string, object>)((object[])scene["filters"]).Single())["filterSettings"];
            Assert.True(File.Exists((string)mask["image_path"]));
            Assert.EndsWith("circle-936x696-18.png", (string)mask["image_path"]);

            // Restore removes the helper scene, shows the camera source again and forgets the
            // placement.
            Assert.Equal("Исходное расположение возвращено: 1", bridge.RunActionAsync("restore-frame-layout").Result);
            Assert.Null(Items(placement.HelperScene));
            Assert.Equal(true, Item("Эфир", "Вебкамера")["enabled"]);
            Assert.Empty(bridge.Config.CameraPlacements);
        }

        [Fact]
        public void UncommittedCameraPlacementIsRolledBackOnConnect()
        {
            Bind("cam", "Вебкамера", false);
            bridge.ApplyFrameAsync("talk", "cam").Wait();
            var placement = bridge.Config.CameraPlacements.Single();
            // As if the program had stopped before its last step.
            placement.Committed = false;
            // Saving the uncommitted placement lets the reconnect find it, and connecting to OBS
            // must roll it back fully.
            ConfigStore.Save(bridge.Config);
            bridge.ConnectObsAsync().Wait();
            Assert.Empty(bridge.Config.CameraPlacements);
            Assert.Null(Items(placement.HelperScene));
            Assert.Equal(true, Item("Эфир", "Вебкамера")["enabled"]);
        }

        [Fact]
        public void AutomaticPathPlacesOnlyAllowedFrames()
        {
            Bind("game", "Игра", false);
            Bind("cam", "Вебкамера", false);
            // With no binding allowed, the automatic action places nothing and says so.
            Assert.Equal("Нет рамок, для которых разрешено авторазмещение", bridge.RunActionAsync("apply-frame-layout").Result);
            Bind("game", "Игра", true);
            // Only the game frame is allowed, so one frame is placed and the camera is left alone:
            // its source stays visible and no camera placement is made.
            Assert.Equal("Рамки размещены в OBS: 1", bridge.RunActionAsync("apply-frame-layout").Result);
            Assert.Equal(80, Value(Item("Эфир", "Игра"), "positionX"));
            Assert.Equal(true, Item("Эфир", "Вебкамера")["enabled"]);
            Assert.Empty(bridge.Config.CameraPlacements);
        }

        [Fact]
        public void FrameCardsOfAnOldLayoutAreReleased()
        {
            using (var updates = new UpdateService(bridge.Config))
            using (var form = new MainForm(bridge, updates))
            {
                form.Show();
                // Reflection reads the private card panel; pump returns true so that it can sit at
                // the head of the && chains while it pumps the window's messages.
                var cards = (System.Windows.Forms.FlowLayoutPanel)typeof(MainForm).GetField("frameCards", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
                string scene = Path.Combine(studio.Folder, "scene.json");
                Func<bool> pump = () => { System.Windows.Forms.Application.DoEvents(); return true; };
                // Each new revision in the studio's scene.json gives a new layout, and r2 yields a
                // heading and two cards.
                File.WriteAllText(scene, File.ReadAllText(scene).Replace("\"revision\": \"r1\"", "\"revision\": \"r2\""));
                StandIn.Until(() => pump() && cards.Controls.Count == 3, "a heading and two cards");
                // The next layout rebuilds the cards, and the old ones are released.
                var first = cards.Controls.Cast<System.Windows.Forms.Control>().ToList();
                File.WriteAllText(scene, File.ReadAllText(scene).Replace("\"revision\": \"r2\"", "\"revision\": \"r3\""));
                StandIn.Until(() => pump() && !cards.Controls.Contains(first[0]), "the cards of the next layout");
                // When r3 replaces the cards, each control of the earlier set must be disposed,
                // not just removed.
                Assert.All(first, card => Assert.True(card.IsDisposed));
                form.AllowClose = true;
                form.Close();
            }
        }

        [Fact]
        public void DeletedSourceIsReportedNotRecreated()
        {
            Bind("game", "Игра", false);
            bridge.ApplyFrameAsync("talk", "game").Wait();
            obs.Restart(collection => collection.Replace("{ \"id\": 1, \"source\": \"Игра\", \"enabled\": true },", ""));
            bridge.ConnectObsAsync().Wait();
            string message = bridge.RunActionAsync("restore-frame-layout").Result;
            // Restore counts 0 and names the missing source rather than recreating it, and its
            // saved transform is dropped.
            Assert.Equal("Исходное расположение возвращено: 0\n«Игра» удалён или заменён в OBS, его расположение не восстановлено", message);
            Assert.DoesNotContain(Items("Эфир"), item => (string)item["source"] == "Игра");
            Assert.Empty(bridge.Config.SavedTransforms);
            // Placing the frame again fails with the message for a source that can no longer be
            // found.
            var missing = Assert.Throws<AggregateException>(() => bridge.ApplyFrameAsync("talk", "game").Wait()).InnerException;
            Assert.Equal("«Игра»: Камера удалена или перенесена. Обновите список и выберите источник заново.", missing.Message);
        }
    }
}
