// Stand-in for OBS Studio with its obs-websocket 5 server. It is not OBS: it renders nothing and
// keeps a scene collection in memory, loaded from a JSON file (see collection.json), and answers
// the requests that ZalteTra's ObsClient sends, doing to that state what OBS would.
//
//   dotnet bin/stubs/ObsStudio/ObsStudio.dll --collection collection.json [--port 4455]
//          [--password secret] [--dump state.json]
//
// Listens on 127.0.0.1 only. With --password, Hello carries an authentication challenge and a wrong
// answer closes the connection with 4009. With --dump, the whole state is written to that file
// after every request that changes it, for runs and tests to read back.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string collectionPath = "", password = "", dump = "";
int port = 4455;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--collection": collectionPath = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--password": password = args[i + 1]; break;
        case "--dump": dump = args[i + 1]; break;
        default: throw new ArgumentException("Unknown option " + args[i]);
    }
}
var obs = new ObsState(JsonNode.Parse(File.ReadAllText(collectionPath)).AsObject(), dump);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, port));
var app = builder.Build();
app.UseWebSockets();
app.Run(async http =>
{
    if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
    // OBS names its JSON subprotocol only to clients that ask for it.
    using var socket = await http.WebSockets.AcceptWebSocketAsync(http.WebSockets.WebSocketRequestedProtocols.Contains("obswebsocket.json") ? "obswebsocket.json" : null);
    await SessionAsync(socket, obs, password);
});
// Announced once Kestrel listens, so a caller that waits for this line can connect at once.
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("OBS stand-in on ws://127.0.0.1:" + port + (password.Length > 0 ? " (password set)" : "")));
app.Run();

static async Task SessionAsync(WebSocket socket, ObsState obs, string password)
{
    var hello = new JsonObject { ["obsWebSocketVersion"] = "5.5.2", ["rpcVersion"] = 1 };
    string salt = "", challenge = "";
    if (password.Length > 0)
    {
        salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        hello["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt };
    }
    await SendAsync(socket, 0, hello);
    bool identified = false;
    while (socket.State == WebSocketState.Open)
    {
        JsonObject message = await ReceiveAsync(socket);
        if (message == null) return;
        int op = (int?)message["op"] ?? -1;
        var data = message["d"] as JsonObject ?? new JsonObject();
        if (op == 1)
        {
            if (password.Length > 0 && (string)data["authentication"] != Answer(password, salt, challenge))
            {
                await socket.CloseAsync((WebSocketCloseStatus)4009, "Authentication failed.", CancellationToken.None);
                return;
            }
            identified = true;
            await SendAsync(socket, 2, new JsonObject { ["negotiatedRpcVersion"] = 1 });
        }
        else if (op == 6 && identified)
        {
            string type = (string)data["requestType"] ?? "";
            var response = new JsonObject { ["requestType"] = type, ["requestId"] = (string)data["requestId"] };
            try
            {
                JsonObject result = obs.Handle(type, data["requestData"] as JsonObject ?? new JsonObject());
                response["requestStatus"] = new JsonObject { ["result"] = true, ["code"] = 100 };
                if (result != null) response["responseData"] = result;
            }
            catch (RequestFailure failure)
            {
                response["requestStatus"] = new JsonObject { ["result"] = false, ["code"] = failure.Code, ["comment"] = failure.Message };
            }
            await SendAsync(socket, 7, response);
        }
        else if (!identified)
        {
            await socket.CloseAsync((WebSocketCloseStatus)4007, "Not identified.", CancellationToken.None);
            return;
        }
    }
}

static string Answer(string password, string salt, string challenge)
{
    string secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
    return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
}

static async Task SendAsync(WebSocket socket, int op, JsonObject data)
{
    byte[] bytes = Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = data }.ToJsonString());
    await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
}

static async Task<JsonObject> ReceiveAsync(WebSocket socket)
{
    var buffer = new byte[65536];
    using var message = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
        try { result = await socket.ReceiveAsync(buffer, CancellationToken.None); }
        catch (WebSocketException) { return null; }
        if (result.MessageType == WebSocketMessageType.Close) return null;
        message.Write(buffer, 0, result.Count);
    } while (!result.EndOfMessage);
    try { return JsonNode.Parse(message.ToArray()) as JsonObject; } catch (JsonException) { return new JsonObject(); }
}

sealed class RequestFailure : Exception
{
    public readonly int Code;
    public RequestFailure(int code, string message) : base(message) { Code = code; }
}
