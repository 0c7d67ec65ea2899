// Stand-in for the studio web service that ZalteTra pairs with and polls. It is not the real
// service: it keeps everything in memory, runs on 127.0.0.1 only and answers what ApiClient and
// BridgeService send.
//
//   dotnet bin/stubs/StudioService/StudioService.dll --scene scene.json [--code ABC-234] [--port 5080]
//
// Studio API (what ZalteTra calls):
//   POST /api/control/v1/pair            one-time code -> token, streamerKey, device {id, name}
//   POST /api/control/v1/bridge/poll     Bearer token; long poll (up to --poll-wait seconds) ->
//                                        cursor, scene (the --scene file, re-read when it changes),
//                                        commands not yet answered
//   POST /api/control/v1/bridge/result   a command's result; the command is not delivered again
//   POST /api/control/v1/bridge/captions caption messages, recorded
// Control API (for runs and tests):
//   POST /control/commands  {"actionId":"…","commandId":"…","expiresInSeconds":60} queues a command;
//                           queuing a commandId that already has a result delivers it again
//   POST /control/revoke    forgets every token, so the next poll answers 401
//   GET  /control/state     results, the last poll body, captions, poll count
// Captions module:
//   GET /downloads/bridge/captions-0.61.0.zip  stubs/Captions/captions-0.61.0.zip, with ranges
//   POST /control/captions {"module":"corrupt"|"short"|"good"} changes what it serves
// Avatar module:
//   GET /api/avatar/releases/download  the stand-in module zip (AvatarModule.cs) with the
//                                      X-Sylania-Version and X-Sylania-SHA256 headers
//   POST /control/avatar {"hash":"wrong"|"right","entryOutside":false} changes what it serves
// Updates, over HTTPS on --https-port with a self-signed certificate for 127.0.0.1 that it makes
// once and keeps in --cert (a .pfx, with the certificate beside it as .crt for cert-sync):
//   GET /downloads/bridge/latest.json                     the --release-version manifest
//   GET /downloads/bridge/ZalteTra-Setup-x.y.z-installer.exe   the --installer file
using System.Text.Json;
using System.Text.Json.Nodes;

var options = Options.Parse(args);
var state = new StudioState(options);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(System.Net.IPAddress.Loopback, options.Port);
    if (options.HttpsPort > 0) kestrel.Listen(System.Net.IPAddress.Loopback, options.HttpsPort, listen => listen.UseHttps(Certificates.Load(options.Certificate)));
});
var app = builder.Build();

app.MapPost("/api/control/v1/pair", async (HttpContext http) =>
{
    var body = await ReadAsync(http);
    string code = (string)body?["code"] ?? "";
    if (!string.Equals(code, options.Code, StringComparison.Ordinal))
        return Error(400, "Код не найден или устарел. Создайте новый код в Студии.");
    return Results.Json(state.Pair((string)body?["name"] ?? "ZalteTra"));
});

app.MapPost("/api/control/v1/bridge/poll", async (HttpContext http) =>
{
    if (!state.Authorized(http)) return Error(401, "Устройство не подключено.");
    var body = await ReadAsync(http);
    return Results.Json(await state.PollAsync(http.Request.Headers.Authorization.ToString(), body, http.RequestAborted));
});

app.MapPost("/api/control/v1/bridge/result", async (HttpContext http) =>
{
    if (!state.Authorized(http)) return Error(401, "Устройство не подключено.");
    state.Result(await ReadAsync(http));
    return Results.Json(new { ok = true });
});

app.MapPost("/api/control/v1/bridge/captions", async (HttpContext http) =>
{
    if (!state.Authorized(http)) return Error(401, "Устройство не подключено.");
    state.Caption(await ReadAsync(http));
    return Results.Json(new { accepted = true });
});

app.MapGet("/downloads/bridge/latest.json", (HttpContext http) =>
{
    if (options.ReleaseVersion.Length == 0 || !File.Exists(options.Installer)) return Results.NotFound();
    byte[] installer = File.ReadAllBytes(options.Installer);
    string baseUrl = "https://" + http.Request.Host + "/";
    return Results.Json(new
    {
        version = options.ReleaseVersion,
        downloadUrl = baseUrl + "downloads/bridge/" + ReleaseName(options),
        releaseUrl = baseUrl + "releases/bridge/" + options.ReleaseVersion,
        sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(installer)),
        sizeBytes = installer.LongLength,
        publishedAt = File.GetLastWriteTimeUtc(options.Installer).ToString("o"),
        releaseNotes = "Исправления и улучшения."
    });
});

app.MapGet("/downloads/bridge/{name}", (string name) =>
    name == ReleaseName(options) && File.Exists(options.Installer) ? Results.File(File.ReadAllBytes(options.Installer), "application/octet-stream") : Results.NotFound());

app.MapGet("/downloads/bridge/captions-0.61.0.zip", () =>
{
    byte[] module = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "captions-0.61.0.zip"));
    if (state.CaptionsModule == "corrupt") module[module.Length / 2] ^= 0xff;
    if (state.CaptionsModule == "short") module = module[..^100];
    return Results.File(module, "application/zip", enableRangeProcessing: true);
});

app.MapPost("/control/captions", async (HttpContext http) =>
{
    state.CaptionsModule = (string)(await ReadAsync(http))["module"] ?? "good";
    return Results.Json(new { ok = true });
});

app.MapGet("/api/avatar/releases/download", (HttpContext http) =>
{
    byte[] module = AvatarModule.Build(Path.Combine(AppContext.BaseDirectory, "avatar"), state.AvatarEntryOutside);
    http.Response.Headers["X-Sylania-Version"] = AvatarModule.Version;
    http.Response.Headers["X-Sylania-SHA256"] = state.AvatarWrongHash ? new string('0', 64) : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(module));
    return Results.File(module, "application/zip");
});

app.MapPost("/control/avatar", async (HttpContext http) =>
{
    var body = await ReadAsync(http);
    state.AvatarWrongHash = (string)body["hash"] == "wrong";
    state.AvatarEntryOutside = body["entryOutside"] is JsonValue outside && outside.GetValue<bool>();
    return Results.Json(new { ok = true });
});

app.MapPost("/control/commands", async (HttpContext http) => Results.Json(state.Queue(await ReadAsync(http))));
app.MapPost("/control/revoke", () => { state.Revoke(); return Results.Json(new { ok = true }); });
app.MapGet("/control/state", () => Results.Text(state.Snapshot(), "application/json"));

// Announced once Kestrel listens, so a caller that waits for this line can connect at once.
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Studio stand-in on http://127.0.0.1:" + options.Port + " (pairing code " + options.Code + ")"));
app.Run();

static async Task<JsonObject> ReadAsync(HttpContext http)
{
    try { return JsonNode.Parse(await new StreamReader(http.Request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}

static string ReleaseName(Options options) => "ZalteTra-Setup-" + options.ReleaseVersion + "-installer.exe";

static IResult Error(int status, string message) => Results.Json(new { error = new { message } }, statusCode: status);

sealed class Options
{
    public int Port = 5080;
    public string Code = "ABC-234";
    public string Scene = "";
    public double PollWait = 5;
    public int HttpsPort;
    public string Certificate = Path.Combine(AppContext.BaseDirectory, "studio-cert.pfx");
    public string ReleaseVersion = "";
    public string Installer = "";

    public static Options Parse(string[] args)
    {
        var options = new Options();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(args[i + 1]); break;
                case "--code": options.Code = args[i + 1]; break;
                case "--scene": options.Scene = Path.GetFullPath(args[i + 1]); break;
                case "--https-port": options.HttpsPort = int.Parse(args[i + 1]); break;
                case "--cert": options.Certificate = Path.GetFullPath(args[i + 1]); break;
                case "--release-version": options.ReleaseVersion = args[i + 1]; break;
                case "--installer": options.Installer = Path.GetFullPath(args[i + 1]); break;
                case "--poll-wait": options.PollWait = double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        return options;
    }
}

sealed class StudioState
{
    private readonly Options options;
    private readonly object sync = new();
    private readonly HashSet<string> tokens = new();
    private readonly List<JsonObject> pending = new();
    private readonly JsonArray results = new();
    private readonly JsonArray captions = new();
    private readonly HashSet<string> delivered = new();
    private JsonObject lastPoll = new();
    private readonly Dictionary<string, DateTime> sceneSent = new();
    private long cursor;
    private int polls;
    public volatile bool AvatarWrongHash, AvatarEntryOutside;
    public volatile string CaptionsModule = "good";

    public StudioState(Options options) { this.options = options; }

    public object Pair(string name)
    {
        string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        lock (sync) tokens.Add(token);
        return new { token, streamerKey = "streamer-local", device = new { id = "device-" + token.Substring(0, 8), name } };
    }

    public bool Authorized(HttpContext http)
    {
        string header = http.Request.Headers.Authorization.ToString();
        lock (sync) return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.Contains(header.Substring(7));
    }

    public void Revoke() { lock (sync) tokens.Clear(); }

    public async Task<JsonObject> PollAsync(string device, JsonObject body, CancellationToken aborted)
    {
        var until = DateTime.UtcNow.AddSeconds(options.PollWait);
        while (true)
        {
            DateTime written = File.Exists(options.Scene) ? File.GetLastWriteTimeUtc(options.Scene) : DateTime.MinValue;
            lock (sync)
            {
                // A command not yet delivered, or a changed scene, ends the wait at once; commands
                // already delivered ride along with each later answer until their result arrives.
                if (pending.Exists(item => !delivered.Contains((string)item["commandId"])) || !sceneSent.TryGetValue(device, out DateTime sent) || written != sent || DateTime.UtcNow >= until || aborted.IsCancellationRequested)
                {
                    lastPoll = body;
                    polls++;
                    sceneSent[device] = written;
                    var commands = new JsonArray();
                    foreach (var command in pending) { commands.Add(command.DeepClone()); delivered.Add((string)command["commandId"]); }
                    return new JsonObject { ["cursor"] = cursor, ["scene"] = ReadScene(), ["commands"] = commands };
                }
            }
            await Task.Delay(200);
        }
    }

    private JsonNode ReadScene()
    {
        try { return File.Exists(options.Scene) ? JsonNode.Parse(File.ReadAllText(options.Scene)) : new JsonObject(); }
        catch (Exception) { return new JsonObject(); }
    }

    public JsonObject Queue(JsonObject request)
    {
        string commandId = (string)request["commandId"] ?? Guid.NewGuid().ToString("N");
        double expires = request["expiresInSeconds"] is JsonValue value ? value.GetValue<double>() : 120;
        var command = new JsonObject
        {
            ["commandId"] = commandId,
            ["actionId"] = (string)request["actionId"] ?? "",
            ["expiresAt"] = DateTime.UtcNow.AddSeconds(expires).ToString("o")
        };
        lock (sync)
        {
            pending.RemoveAll(item => (string)item["commandId"] == commandId);
            delivered.Remove(commandId);
            pending.Add(command);
            cursor++;
        }
        return command;
    }

    public void Result(JsonObject result)
    {
        lock (sync)
        {
            string commandId = (string)result["commandId"] ?? "";
            pending.RemoveAll(item => (string)item["commandId"] == commandId);
            results.Add(result.DeepClone());
        }
    }

    public void Caption(JsonObject caption) { lock (sync) captions.Add(caption.DeepClone()); }

    public string Snapshot()
    {
        lock (sync)
            return new JsonObject { ["polls"] = polls, ["lastPoll"] = lastPoll.DeepClone(), ["results"] = results.DeepClone(), ["captions"] = captions.DeepClone(), ["pending"] = pending.Count }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}

static class Certificates
{
    /// <summary>
    /// The certificate kept at path, made on first use: self-signed for 127.0.0.1 and localhost.
    /// </summary>
    public static System.Security.Cryptography.X509Certificates.X509Certificate2 Load(string path)
    {
        if (!File.Exists(path))
        {
            using var key = System.Security.Cryptography.RSA.Create(2048);
            var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=127.0.0.1", key, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            var names = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
            names.AddIpAddress(System.Net.IPAddress.Loopback);
            names.AddDnsName("localhost");
            // Mono's TLS checks an address given as a host name against the DNS names.
            names.AddDnsName("127.0.0.1");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension(true, false, 0, true));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(3));
            File.WriteAllBytes(path, made.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, ""));
            File.WriteAllText(Path.ChangeExtension(path, ".crt"), made.ExportCertificatePem());
        }
        return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(path, "");
    }
}
