using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace CalnoTo.Bridge.Tests
{
    public sealed class AvatarTests : IDisposable
    {
        private readonly StandIn studio = StandIn.Studio(File.ReadAllText(Path.Combine(StandIn.Root, "stubs", "StudioService", "scene.json")).Replace("\"enabled\": false, \"layoutRevision\"", "\"enabled\": true, \"layoutRevision\""));
        private readonly AppConfig config;

        public AvatarTests()
        {
            config = new AppConfig { ServiceBaseUrl = studio.Url, ObsWebSocketUrl = "ws://127.0.0.1:9" };
            config.Normalize();
            string installed = Path.Combine(ConfigStore.DirectoryPath, "avatar");
            // Removing the installed avatar makes each test start with Installed false, so
            // InstallAsync really downloads and unpacks the module.
            if (Directory.Exists(installed)) Directory.Delete(installed, true);
        }

        public void Dispose() { studio.Dispose(); }

        [Fact]
        public void InstallsTheModuleAndRefusesABadOneKeepingTheEarlier()
        {
            using (var avatar = new AvatarService(config))
            {
                avatar.InstallAsync(CancellationToken.None, false).Wait();
                Assert.True(avatar.Installed);
                Assert.True(File.Exists(Path.Combine(avatar.DirectoryPath, "previews", "vita-waist.png")));
                string marker = Path.Combine(avatar.DirectoryPath, ".removed");
                foreach (string mode in new[] { "{\"hash\":\"wrong\"}", "{\"entryOutside\":true}" })
                {
                    // The empty marker goes into the installed folder before each attempt; the
                    // assert after the refusal must still find it through ModulePackage.Removed,
                    // so the refused install left that folder as it was.
                    File.WriteAllText(marker, "");
                    studio.Control("/control/avatar", mode);
                    // Wait wraps the failure in an AggregateException; the service's own
                    // exception, with its Russian message, is the InnerException.
                    var error = Assert.Throws<AggregateException>(() => avatar.InstallAsync(CancellationToken.None, false).Wait()).InnerException;
                    Assert.Equal(mode.Contains("hash") ? "Контрольная сумма не совпала." : "Неверный состав архива.", error.Message);
                    Assert.True(avatar.Installed);
                    Assert.True(ModulePackage.Removed(avatar.DirectoryPath));
                }
                // The refused downloads' unpacked folders are what the next start's cleanup removes.
                string root = Path.GetDirectoryName(avatar.DirectoryPath);
                // After the two refusals the test expects a single unpacked .install-* folder
                // beside the installed one.
                Assert.Single(Directory.GetDirectories(root, ".install-*"));
                // The test polls after Schedule until the .install-* folders are gone, then
                // expects the installed avatar folder to be the only one left.
                ModuleStorage.Schedule();
                StandIn.Until(() => Directory.GetDirectories(root, ".install-*").Length == 0, "the cleanup");
                Assert.Equal(new[] { avatar.DirectoryPath }, Directory.GetDirectories(root));
            }
        }

        [Fact]
        public void HostServesTheModuleAndStateBehindItsSecret()
        {
            using (var avatar = new AvatarService(config))
            using (var http = new HttpClient())
            {
                avatar.InstallAsync(CancellationToken.None, false).Wait();
                // EnsureHost starts the local host for the installed module; its Url carries the
                // secret path segment, and AvatarOwnedUrl must recognise that Url as the avatar's.
                avatar.EnsureHost();
                var url = new Uri(avatar.Url);
                Assert.True(ObsClient.AvatarOwnedUrl(avatar.Url, config));
                Assert.Contains("renderer.js", http.GetStringAsync(new Uri(url, "index.html")).Result);
                Assert.Equal(2048, http.GetByteArrayAsync(new Uri(url, "models/Octopus.glb")).Result.Length);
                var state = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(http.GetStringAsync(new Uri(url, "state")).Result);
                Assert.Equal("vita", state["modelId"]);
                // No session has been started, so the state names the vita model but reports
                // running as false.
                Assert.Equal(false, state["running"]);
                // A 48-character segment of zeros in place of the secret must give 404.
                Assert.Equal(System.Net.HttpStatusCode.NotFound, http.GetAsync("http://127.0.0.1:" + url.Port + "/" + new string('0', 48) + "/index.html").Result.StatusCode);
                // Resolving ../index.html against Url climbs out of the secret segment, so this
                // asks for a page outside it, which must give 404 too.
                Assert.Equal(System.Net.HttpStatusCode.NotFound, http.GetAsync(new Uri(url, "../" + "index.html")).Result.StatusCode);
            }
        }

        [Fact]
        public void PlacementFollowsTheSceneAndTouchesOnlyItsOwnSource()
        {
            using (var obs = StandIn.Obs())
            {
                config.ObsWebSocketUrl = "ws://127.0.0.1:" + obs.Port;
                using (var bridge = new BridgeService(config))
                {
                    bridge.Avatar.InstallAsync(CancellationToken.None, false).Wait();
                    bridge.PairAsync("ABC-234").Wait();
                    bridge.Start();
                    Func<List<string>> items = () => ((object[])((Dictionary<string, object>)((object[])obs.ObsState()["scenes"])[0])["items"]).Cast<Dictionary<string, object>>().Select(item => (string)item["source"]).ToList();
                    // Polls until the avatar source exists and the overlay is still the last item;
                    // the next assert fixes the full order.
                    StandIn.Until(() => items().Contains("ФИ · Аватар") && items().Last() == "Оверлей ФИ", "the avatar source under the overlay");
                    Assert.Equal(new[] { "Игра", "Вебкамера", "Мой браузер", "ФИ · Аватар", "Оверлей ФИ" }, items());
                    // The bridge records a single placement, and its WidgetSource is the overlay.
                    var placement = config.AvatarPlacements.Single();
                    Assert.Equal("Оверлей ФИ", placement.WidgetSource);

                    // Turning the avatar off in the studio's live scene.json must make the bridge
                    // remove its own source only.
                    File.WriteAllText(Path.Combine(studio.Folder, "scene.json"), File.ReadAllText(Path.Combine(studio.Folder, "scene.json")).Replace("\"enabled\": true, \"layoutRevision\"", "\"enabled\": false, \"layoutRevision\""));
                    // The placement is forgotten just after the source is removed.
                    StandIn.Until(() => !items().Contains("ФИ · Аватар") && config.AvatarPlacements.Count == 0, "the avatar source and its placement to go");
                    // The user's other browser source must stay in the scene.
                    Assert.Contains("Мой браузер", items());
                }
            }
        }
    }
}
