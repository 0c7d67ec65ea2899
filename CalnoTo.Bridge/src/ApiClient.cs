/*
 * Wraps the bridge's JSON calls to the studio service over one shared HttpClient. Pairing stores
 * the returned token, key and device id into the AppConfig and saves it, and later poll, result
 * and caption calls send that token as a bearer header. Every JSON call goes through RequestAsync,
 * which serializes the body, parses the reply into a dictionary and turns a non-success status
 * into a BridgeApiException carrying the status code. JsonUtil reads typed values out of those
 * dictionaries and falls back to a default on missing, null or unparseable entries.
 * DownloadFileAsync streams a file to disk instead and can resume a partial file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CalnoTo.Bridge
{
    /// <summary>
    /// Raised for a non-success HTTP reply. StatusCode holds the numeric HTTP status, and every
    /// throw in ApiClient passes an empty ErrorCode.
    /// </summary>
    internal sealed class BridgeApiException : Exception
    {
        public readonly int StatusCode;
        public readonly string ErrorCode;
        public BridgeApiException(string message, int statusCode, string errorCode) : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// Readers for the loosely typed dictionaries JavaScriptSerializer produces, where objects
    /// arrive as Dictionary&lt;string, object&gt; and arrays as object[] or ArrayList. None of them
    /// throws on a null source, a missing key or a null value; they return an empty container or
    /// the given fallback.
    /// </summary>
    internal static class JsonUtil
    {
        /// <summary>
        /// An exact Dictionary&lt;string, object&gt; is returned as is, so changing the result
        /// changes the source. Any other IDictionary is copied, and a non-dictionary value yields a
        /// fresh empty dictionary.
        /// </summary>
        public static Dictionary<string, object> Dictionary(IDictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
            {
                return new Dictionary<string, object>();
            }
            var exact = source[key] as Dictionary<string, object>;
            if (exact != null)
            {
                return exact;
            }
            var other = source[key] as IDictionary<string, object>;
            return other == null ? new Dictionary<string, object>() : new Dictionary<string, object>(other);
        }

        /// <summary>
        /// An object[] is returned as is and an ArrayList is copied with ToArray. Any other value,
        /// such as a string, gives an empty array.
        /// </summary>
        public static object[] Array(IDictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
            {
                return new object[0];
            }
            var items = source[key] as object[];
            if (items != null)
            {
                return items;
            }
            var list = source[key] as System.Collections.ArrayList;
            return list == null ? new object[0] : list.ToArray();
        }

        /// <summary>
        /// Any non-null value goes through Convert.ToString, so the number 5 becomes "5". The
        /// fallback is used only for a missing key or a null value, not for an empty string.
        /// </summary>
        public static string String(IDictionary<string, object> source, string key, string fallback = "")
        {
            object value;
            return source != null && source.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback;
        }

        /// <summary>
        /// Parses the value's string form, so both a JSON true and the string "True" give true. A
        /// value such as 1 or "yes" fails bool.TryParse and yields the fallback.
        /// </summary>
        public static bool Bool(IDictionary<string, object> source, string key, bool fallback = false)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }
            bool parsed;
            return bool.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// A fractional number such as 3.5 fails long.TryParse and yields the fallback rather than
        /// being truncated.
        /// </summary>
        public static long Long(IDictionary<string, object> source, string key, long fallback = 0)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }
            long parsed;
            return long.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Reads through Long and returns the fallback when the value is outside int's range. For
        /// example, 3000000000 is above int.MaxValue (2147483647), so the fallback comes back
        /// instead of a wrapped value.
        /// </summary>
        public static int Int(IDictionary<string, object> source, string key, int fallback = 0)
        {
            long value = Long(source, key, fallback);
            return value < int.MinValue || value > int.MaxValue ? fallback : (int)value;
        }

        /// <summary>
        /// Numeric values are converted directly with the invariant culture. Other values, usually
        /// strings, are parsed with NumberStyles.Any and the invariant culture, so "0.5" gives 0.5
        /// whatever the machine's decimal separator.
        /// </summary>
        public static double Double(IDictionary<string, object> source, string key, double fallback = 0)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }
            if (value is double || value is float || value is decimal || value is int || value is long)
            {
                return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            double parsed;
            return double.TryParse(Convert.ToString(value), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }
    }

    /// <summary>
    /// Owns one HttpClient for its whole lifetime and reads the base URL and device token from the
    /// shared AppConfig on each call. A token stored by PairAsync is therefore used by the next
    /// request without rebuilding the client.
    /// </summary>
    internal sealed class ApiClient : IDisposable
    {
        private readonly AppConfig config;
        private readonly HttpClient http;
        /// <summary>
        /// Shared by request bodies and replies. A reply longer than 4 * 1024 * 1024 = 4194304
        /// characters fails to deserialize, and RequestAsync then treats it as an empty dictionary.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };

        public ApiClient(AppConfig config)
        {
            this.config = config;
            // Adds TLS 1.3 next to TLS 1.2. This setting is process-wide, so every ServicePoint
            // created after this constructor runs picks it up.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            http = new HttpClient();
            // A request not finished within 32 seconds is cancelled by HttpClient and surfaces as
            // a TaskCanceledException rather than a BridgeApiException.
            http.Timeout = TimeSpan.FromSeconds(32);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalteTra/" + Program.Version);
        }

        /// <summary>
        /// Sent without a token, since the device has none before pairing. A missing field in the
        /// reply is stored as an empty string, so a reply without "token" clears any earlier token.
        /// The device name is overwritten only by a non-empty server name. If RequestAsync throws,
        /// nothing is saved.
        /// </summary>
        public async Task PairAsync(string code, CancellationToken cancellationToken)
        {
            var body = new Dictionary<string, object> { { "code", code }, { "name", config.DeviceName }, { "deviceType", "bridge" } };
            var response = await RequestAsync(HttpMethod.Post, "/api/control/v1/pair", body, false, cancellationToken);
            config.DeviceToken = JsonUtil.String(response, "token", "");
            config.StreamerKey = JsonUtil.String(response, "streamerKey", "");
            var device = JsonUtil.Dictionary(response, "device");
            config.DeviceId = JsonUtil.String(device, "id", "");
            var serverName = JsonUtil.String(device, "name", "");
            if (!String.IsNullOrEmpty(serverName))
            {
                config.DeviceName = serverName;
            }
            ConfigStore.Save(config);
        }

        /// <summary>
        /// Sends the cursor, versions, capability list and current OBS status, and returns the raw
        /// reply for the caller to read with JsonUtil. status and status.Obs must be non-null,
        /// because their members are read while the body is built.
        /// </summary>
        public async Task<Dictionary<string, object>> PollAsync(long cursor, BridgeStatus status, CancellationToken cancellationToken)
        {
            var body = new Dictionary<string, object>
            {
                { "cursor", cursor },
                { "protocolVersion", 1 },
                { "appVersion", Program.Version },
                { "platform", Environment.OSVersion.VersionString },
                { "capabilities", new[] { "obs:connection", "obs:sources", "obs:frames", "obs:stream-clock", "obs:camera", "obs:avatar" } },
                { "avatar", status.Avatar },
                { "nowPlaying", status.NowPlaying },
                { "autoFrameSyncEnabled", config.AutoFrameSyncEnabled },
                { "obs", new Dictionary<string, object>
                    {
                        { "state", status.Obs.State },
                        { "version", status.Obs.Version },
                        { "currentScene", status.Obs.CurrentScene },
                        { "widgetSource", status.Obs.WidgetSource },
                        { "message", status.Obs.Message },
                        { "stream", status.Obs.Stream }
                    }
                }
            };
            return await RequestAsync(HttpMethod.Post, "/api/control/v1/bridge/poll", body, true, cancellationToken);
        }

        /// <summary>
        /// Reports the outcome of one command by its id; the parsed reply is discarded.
        /// </summary>
        public Task SendResultAsync(string commandId, bool ok, string message, CancellationToken cancellationToken)
        {
            return RequestAsync(HttpMethod.Post, "/api/control/v1/bridge/result", new Dictionary<string, object> { { "commandId", commandId }, { "ok", ok }, { "message", message } }, true, cancellationToken);
        }

        /// <summary>
        /// Posts the caller's body unchanged and returns the parsed reply.
        /// </summary>
        public Task<Dictionary<string, object>> SendCaptionsAsync(Dictionary<string, object> body, CancellationToken cancellationToken)
        {
            return RequestAsync(HttpMethod.Post, "/api/control/v1/bridge/captions", body, true, cancellationToken);
        }

        /// <summary>
        /// Downloads a module file into path, resuming an earlier partial file from its length with
        /// a Range request. A relative url is a path on the studio service. The caller checks size
        /// and hash.
        /// </summary>
        public async Task DownloadFileAsync(string url, string path, long size, string version, string installationId, Action<long, long> progress, CancellationToken cancellationToken)
        {
            // An absolute url is used as given. Otherwise it is appended to the base URL with
            // trailing slashes removed, so a base ending in "/" and a path starting with "/" join
            // with a single slash.
            var address = Uri.IsWellFormedUriString(url, UriKind.Absolute) ? url : config.ServiceBaseUrl.TrimEnd('/') + url;
            long have = File.Exists(path) ? new FileInfo(path).Length : 0;
            // When the size is known, a file already at least that long counts as complete and no
            // request is made. A size of 0 or less always sends a request, resuming from the
            // current length.
            if (size > 0 && have >= size) return;
            using (var request = new HttpRequestMessage(HttpMethod.Get, address))
            {
                request.Headers.TryAddWithoutValidation("X-Module-Version", version);
                if (!String.IsNullOrEmpty(installationId)) request.Headers.TryAddWithoutValidation("X-Installation-Id", installationId);
                if (!String.IsNullOrEmpty(config.DeviceToken)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + config.DeviceToken);
                // An open-ended range from the current length asks only for the missing tail. With
                // 1000 bytes on disk, it requests byte 1000 onward.
                if (have > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
                // ResponseHeadersRead lets SendAsync return once the headers arrive, so the body
                // is streamed in 128 KB chunks instead of buffered whole in memory.
                using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    // Any non-success status ends the download with that status in the exception
                    // and leaves the partial file on disk. This includes 416, which comes back
                    // when the range starts past the server's file end.
                    if (!response.IsSuccessStatusCode) throw new BridgeApiException("Не удалось скачать модуль: HTTP " + (int)response.StatusCode, (int)response.StatusCode, "");
                    // A server that ignores the range sends the whole file, so the partial file is
                    // started over.
                    if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(path, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                    {
                        var buffer = new byte[1024 * 128];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                            // have counts all bytes on disk, including resumed ones, so progress
                            // receives the running total and the size exactly as the caller passed
                            // it.
                            have += read;
                            if (progress != null) progress(have, size);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the URL from ServiceBaseUrl and adds the bearer token only for authenticated
        /// calls with a non-empty token. The body is sent as UTF-8 JSON. The reply is parsed before
        /// the status is checked, so an error body can supply the exception message. A successful
        /// reply that is blank, not a JSON object (such as a bare array) or invalid JSON yields an
        /// empty dictionary, not an error.
        /// </summary>
        private async Task<Dictionary<string, object>> RequestAsync(HttpMethod method, string path, object body, bool authenticated, CancellationToken cancellationToken)
        {
            var url = config.ServiceBaseUrl.TrimEnd('/') + path;
            using (var request = new HttpRequestMessage(method, url))
            {
                request.Headers.TryAddWithoutValidation("Accept", "application/json");
                if (authenticated && !String.IsNullOrEmpty(config.DeviceToken))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + config.DeviceToken);
                }
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
                    request.Content = new ByteArrayContent(bytes);
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    request.Content.Headers.ContentType.CharSet = "utf-8";
                }

                using (var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> parsed;
                    try
                    {
                        parsed = String.IsNullOrWhiteSpace(raw) ? new Dictionary<string, object>() : (json.DeserializeObject(raw) as Dictionary<string, object> ?? new Dictionary<string, object>());
                    }
                    catch
                    {
                        parsed = new Dictionary<string, object>();
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = JsonUtil.Dictionary(parsed, "error");
                        // Error text is read from "error.message" first and then from a plain
                        // string "error". If a field exists but is empty, or "error" is an object
                        // without a message, the message falls back to the HTTP status just below.
                        var message = JsonUtil.String(error, "message", parsed.ContainsKey("error") && parsed["error"] is Dictionary<string, object> ? "" : JsonUtil.String(parsed, "error", "Ошибка сервиса."));
                        // When the reply has no "error" key at all, message is the fixed localized
                        // default text. The HTTP status appears only when message ends up empty or
                        // blank.
                        throw new BridgeApiException(String.IsNullOrWhiteSpace(message) ? "Ошибка сервиса: HTTP " + (int)response.StatusCode : message, (int)response.StatusCode, "");
                    }
                    return parsed;
                }
            }
        }

        /// <summary>
        /// Releases the HttpClient; requests through this instance fail afterward.
        /// </summary>
        public void Dispose()
        {
            http.Dispose();
        }
    }
}
