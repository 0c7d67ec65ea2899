/*
 * Serves files from one local folder plus a live JSON string over minimal HTTP/1.1 on the loopback
 * interface. The constructor binds the listener and starts the accept loop, so the object serves
 * requests as soon as it is built. Each connection runs on its own task, which reads the request
 * head, answers one GET or HEAD and closes. The state callback runs again for every /state
 * request, on that connection's task. Dispose cancels the shared token first, so the accept loop
 * and handlers treat later errors as shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoTo.Bridge
{
    /// <summary>
    /// A small web server on 127.0.0.1 for the avatar page and OBS's browser source. It serves the
    /// installed module's files under /&lt;secret&gt;/ and the live state at /&lt;secret&gt;/state;
    /// anything without the secret is refused.
    /// </summary>
    internal sealed class AvatarHost : IDisposable
    {
        /// <summary>
        /// Maps file extensions to Content-Type, and also limits what can be served: a file whose
        /// extension is not listed gets a 404.
        /// </summary>
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" }, { ".js", "text/javascript; charset=utf-8" }, { ".json", "application/json; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" }, { ".png", "image/png" }, { ".vrm", "model/gltf-binary" }, { ".glb", "model/gltf-binary" }
        };
        private readonly string directory;
        private readonly string secret;
        private readonly Func<string> state;
        private readonly TcpListener listener;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public AvatarHost(string directory, string secret, int port, Func<string> state)
        {
            this.directory = Path.GetFullPath(directory);
            this.secret = secret;
            this.state = state;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // Read back from the bound endpoint, so passing port 0 gives the port the system
            // picked.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The revision changes whenever the module is reinstalled, so the page's query string
            // makes OBS load the new files.
            AssetRevision = File.GetLastWriteTimeUtc(Path.Combine(this.directory, "catalog.json")).Ticks.ToString("x");
            Task.Run(AcceptAsync);
        }

        public int Port { get; private set; }
        public string AssetRevision { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/" + secret + "/"; } }

        private async Task AcceptAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { if (stop.IsCancellationRequested) return; continue; }
                var ignored = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 5000;
                    NetworkStream stream = client.GetStream();
                    string head = await ReadHeadAsync(stream).ConfigureAwait(false);
                    // Only the request line is used: "GET /abc/x.js?v=1f HTTP/1.1" splits into
                    // method, target and version, and other headers are ignored.
                    string[] request = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                    // An empty head from a closed connection splits to a single empty item and
                    // also gets 405; this reply always carries its body.
                    if (request.Length < 2 || (request[0] != "GET" && request[0] != "HEAD")) { await WriteAsync(stream, 405, "text/plain", Encoding.ASCII.GetBytes("Method not allowed"), false).ConfigureAwait(false); return; }
                    // The query string is cut off before unescaping, so the revision added to the
                    // page URL never changes which file is chosen.
                    string path = Uri.UnescapeDataString(request[1].Split('?')[0]);
                    string prefix = "/" + secret + "/";
                    if (!path.StartsWith(prefix, StringComparison.Ordinal)) { await WriteAsync(stream, 404, "text/plain", Encoding.ASCII.GetBytes("Not found"), request[0] == "HEAD").ConfigureAwait(false); return; }
                    string relative = path.Substring(prefix.Length);
                    if (relative == "state")
                    {
                        // A HEAD request still gets the Content-Length of the full body, but no
                        // body.
                        await WriteAsync(stream, 200, Types[".json"], Encoding.UTF8.GetBytes(state()), request[0] == "HEAD").ConfigureAwait(false);
                        return;
                    }
                    // With secret "abc", "/abc/" maps to index.html and "/abc/models/a.vrm" maps
                    // to models\a.vrm under the folder, sent as model/gltf-binary.
                    if (relative.Length == 0) relative = "index.html";
                    string file = Path.GetFullPath(Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar)));
                    string type;
                    // The path is resolved before the prefix check, so ".." segments that climb
                    // out of the folder give 404, just like a missing file or an unlisted
                    // extension.
                    if (!file.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file) || !Types.TryGetValue(Path.GetExtension(file), out type))
                    {
                        await WriteAsync(stream, 404, "text/plain", Encoding.ASCII.GetBytes("Not found"), request[0] == "HEAD").ConfigureAwait(false);
                        return;
                    }
                    await WriteAsync(stream, 200, type, File.ReadAllBytes(file), request[0] == "HEAD").ConfigureAwait(false);
                }
                catch (Exception error) { if (!stop.IsCancellationRequested) Log.Write("Хост аватара: " + error.Message); }
            }
        }

        private static async Task<string> ReadHeadAsync(NetworkStream stream)
        {
            var head = new StringBuilder();
            var buffer = new byte[4096];
            // Stops at the blank line that ends the headers, at end of stream, or after about 16
            // KB; a 4096-byte read can overshoot that cap by less than one buffer.
            while (head.Length < 16384)
            {
                int read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                if (read == 0) break;
                head.Append(Encoding.ASCII.GetString(buffer, 0, read));
                if (head.ToString().Contains("\r\n\r\n")) break;
            }
            return head.ToString();
        }

        private static async Task WriteAsync(NetworkStream stream, int status, string type, byte[] body, bool headOnly)
        {
            string reason = status == 200 ? "OK" : status == 404 ? "Not Found" : "Method Not Allowed";
            // Connection: close matches the one-request-per-connection handling, and no-store
            // stops polled state from being cached. Any status other than 200 or 404 gets the 405
            // reason phrase.
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(header, 0, header.Length).ConfigureAwait(false);
            if (!headOnly) await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // Cancelling before stopping the listener means the failed pending accept sees the
            // cancellation and returns, and in-flight handlers do not log their errors.
            stop.Cancel();
            try { listener.Stop(); } catch { }
        }
    }
}
