using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    public class ObsTests
    {
        private static BridgeService Bridge(StandIn obs, string password)
        {
            var config = new AppConfig();
            config.Normalize();
            var bridge = new BridgeService(config);
            // ConfigureObs runs before any connect, so the address and password apply to the first
            // attempt.
            bridge.ConfigureObs("ws://127.0.0.1:" + obs.Port, password);
            return bridge;
        }

        /// <summary>
        /// Wait and Result wrap a task failure in AggregateException; the inner exception carries
        /// the bridge's message.
        /// </summary>
        private static Exception Failure(Action action) { return Assert.Throws<AggregateException>(action).InnerException; }

        [Fact]
        public void ConnectsWithAndWithoutPasswordAndRefusesAWrongOne()
        {
            using (var open = StandIn.Obs())
            using (var bridge = Bridge(open, ""))
            {
                ObsStatus status = bridge.ConnectObsAsync().Result;
                Assert.Equal("connected", status.State);
                Assert.Equal("30.2.3", status.Version);
                Assert.Equal("Эфир", status.CurrentScene);
                Assert.Equal("Оверлей ФИ", status.WidgetSource);
                Assert.Equal(true, status.Stream["active"]);
            }
            using (var locked = StandIn.Obs("hunter2"))
            {
                using (var bridge = Bridge(locked, "hunter2"))
                {
                    Assert.Equal("connected", bridge.ConnectObsAsync().Result.State);
                    // A successful connect saves the password to the config store, so a fresh load
                    // returns it.
                    Assert.Equal("hunter2", ConfigStore.Load().ObsPassword);
                }
                using (var bridge = Bridge(locked, "wrong")) Assert.Equal("OBS отклонил подключение. Проверьте пароль WebSocket", Failure(() => bridge.ConnectObsAsync().Wait()).Message);
                using (var bridge = Bridge(locked, "")) Assert.StartsWith("OBS требует пароль WebSocket", Failure(() => bridge.ConnectObsAsync().Wait()).Message);
            }
            using (var closed = StandIn.Obs())
            {
                var bridge = Bridge(closed, "");
                closed.Dispose();
                using (bridge) Assert.StartsWith("Bridge не нашёл сервер OBS", Failure(() => bridge.ConnectObsAsync().Wait()).Message);
            }
        }

        [Fact]
        public void InventoryListsScenesAndNumbersDuplicates()
        {
            using (var obs = StandIn.Obs())
            using (var bridge = Bridge(obs, ""))
            {
                ObsSceneInventory inventory = bridge.GetObsInventoryAsync().Result;
                Assert.Equal(new[] { "Перерыв", "Эфир" }, inventory.Scenes);
                // SourcesByScene gives one name per source, while ItemsByScene keeps every scene
                // item. Two items of one source in the same scene get "· №1" and "· №2" appended,
                // and a single item keeps its bare name.
                Assert.Equal(new[] { "Вебкамера" }, inventory.SourcesByScene["Перерыв"]);
                Assert.Equal(new[] { "Вебкамера · №1", "Вебкамера · №2" }, inventory.ItemsByScene["Перерыв"].Select(choice => choice.ToString()));
                Assert.Equal(new[] { "Вебкамера", "Игра", "Мой браузер", "Оверлей ФИ" }, inventory.ItemsByScene["Эфир"].Select(choice => choice.ToString()));
            }
        }

        [Fact]
        public void OverlayCommandsChangeTheOverlayItem()
        {
            using (var obs = StandIn.Obs())
            using (var bridge = Bridge(obs, ""))
            {
                Func<bool> visible = () => ((object[])((Dictionary<string, object>)((object[])obs.ObsState()["scenes"])[0])["items"]).Cast<Dictionary<string, object>>().Single(item => (string)item["source"] == "Оверлей ФИ")["enabled"].Equals(true);
                Assert.Equal("Основной Browser Source перезапущен в OBS", bridge.RunActionAsync("refresh-widget").Result);
                var press = (Dictionary<string, object>)((object[])obs.ObsState()["presses"]).Single();
                Assert.Equal("Оверлей ФИ", press["inputName"]);
                Assert.Equal("Browser Source скрыт", bridge.RunActionAsync("hide-widget-source").Result);
                Assert.False(visible());
                // Toggle flips the current state: after a hide it shows the source, and a second
                // toggle hides it again.
                Assert.Equal("Browser Source показан", bridge.RunActionAsync("toggle-widget-source").Result);
                Assert.True(visible());
                Assert.Equal("Browser Source скрыт", bridge.RunActionAsync("toggle-widget-source").Result);
                Assert.Equal("Browser Source показан", bridge.RunActionAsync("show-widget-source").Result);
                Assert.True(visible());
            }
        }

        [Fact]
        public void ARefusedRequestCarriesObsComment()
        {
            using (var obs = StandIn.Obs())
            using (var bridge = Bridge(obs, ""))
            {
                var binding = new FrameBinding { SceneName = "Нет такой сцены", SourceName = "Вебкамера" };
                Assert.Equal("No source was found by the name of `Нет такой сцены`.", Failure(() => bridge.GetCameraPreviewAsync(binding).Wait()).Message);
            }
        }
    }
}
