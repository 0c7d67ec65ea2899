using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CalnoTo.Bridge.Tests
{
    /// <summary>
    /// Starts a stand-in from bin/stubs on a free loopback port and stops it when disposed.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder; stub binaries and their sample data are
        /// looked up under this root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        private Process process;
        private readonly string name;
        private readonly Func<StandIn, string> arguments;
        public readonly int Port;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zaltetra-" + Guid.NewGuid().ToString("N"));

        private StandIn(string name, Func<StandIn, string> arguments)
        {
            // The folder must exist before Launch, because the argument builder writes into it.
            Directory.CreateDirectory(Folder);
            Port = FreePort();
            this.name = name;
            this.arguments = arguments;
            Launch();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Launch()
        {
            // arguments runs on every Launch, so Restart rebuilds the command line from the
            // current files.
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Root, "bin", "stubs", name, name + ".dll") + "\" --port " + Port + " " + arguments(this))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            process = Process.Start(start);
            string line = process.StandardOutput.ReadLine() ?? "";
            if (!line.Contains("127.0.0.1")) throw new InvalidOperationException(name + " did not start: " + line + process.StandardError.ReadToEnd());
        }

        public static StandIn Studio(string scene)
        {
            // Writes the given scene JSON into the folder and passes its path, along with a
            // one-second poll wait.
            return new StandIn("StudioService", self => { string path = Path.Combine(self.Folder, "scene.json"); File.WriteAllText(path, scene); return "--scene \"" + path + "\" --poll-wait 1"; });
        }

        /// <summary>
        /// The studio stand-in serving a release over HTTPS on the given port.
        /// </summary>
        public static StandIn Release(string version, string installer, int port, string certificate)
        {
            return new StandIn("StudioService", self => "--https-port " + port + " --cert \"" + certificate + "\" --release-version " + version + " --installer \"" + installer + "\"");
        }

        public static StandIn Obs(string password = "")
        {
            return new StandIn("ObsStudio", self =>
            {
                string collection = Path.Combine(self.Folder, "collection.json");
                // Copies the sample collection only when it is absent, so a Restart keeps the
                // edited copy instead of overwriting it.
                if (!File.Exists(collection)) File.Copy(Path.Combine(Root, "stubs", "ObsStudio", "collection.json"), collection);
                return "--collection \"" + collection + "\" --dump \"" + Path.Combine(self.Folder, "obs.json") + "\"" + (password.Length > 0 ? " --password " + password : "");
            });
        }

        /// <summary>
        /// Starts the stand-in again on the same port, with its collection changed by edit.
        /// </summary>
        public void Restart(Func<string, string> edit)
        {
            // Errors from a process that has already exited are ignored, so the restart can go on.
            try { process.Kill(); process.WaitForExit(5000); } catch { }
            string collection = Path.Combine(Folder, "collection.json");
            // edit receives the current collection text and returns the new contents written
            // before relaunch.
            File.WriteAllText(collection, edit(File.ReadAllText(collection)));
            Launch();
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>
        /// The OBS stand-in's state as written after its last change.
        /// </summary>
        public Dictionary<string, object> ObsState()
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(Folder, "obs.json")));
        }

        public Dictionary<string, object> Control(string path, string body = null)
        {
            using (var http = new HttpClient())
            {
                // A null body means GET; otherwise the body is POSTed as UTF-8 JSON.
                var response = body == null ? http.GetAsync(Url + path).Result : http.PostAsync(Url + path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(response.Content.ReadAsStringAsync().Result);
            }
        }

        public static void Until(Func<bool> condition, string what, int seconds = 20)
        {
            // Checks every 100 ms, so with the default 20 seconds the condition gets roughly 200
            // tries before a TimeoutException.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Each cleanup step swallows its own errors, so a failure in one does not stop the
            // other.
            try { process.Kill(); process.WaitForExit(5000); } catch { }
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
