// Stand-in for Windows' system media sessions (Windows.Media.Control, the media keys overlay of
// Windows 10 and 11). It holds only the members that NowPlayingService calls, under the same
// names. The sessions come from a JSON file named by the environment variable
// ZALTETRA_MEDIA_SESSIONS, read anew on every request:
//   {"current":"<app id>","sessions":[{"app":"<app id>","title":"…","artist":"…","status":"Playing"}]}
// "status" is one of Closed, Opened, Changing, Stopped, Playing, Paused. No file means no sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        /// <summary>
        /// The system's IAsyncOperation has no Task property; this one exists so that the AsTask
        /// extension below can hand back an already finished task.
        /// </summary>
        Task<TResult> Task { get; }
    }

    internal sealed class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        public CompletedOperation(TResult result) { Task = System.Threading.Tasks.Task.FromResult(result); }
        public Task<TResult> Task { get; private set; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> operation) { return operation.Task; }
    }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private readonly List<GlobalSystemMediaTransportControlsSession> sessions = new List<GlobalSystemMediaTransportControlsSession>();
        private GlobalSystemMediaTransportControlsSession current;

        /// <summary>
        /// The system call reports the media sessions Windows knows of; this one reads the JSON
        /// file named by the environment variable instead. A session whose app id equals "current"
        /// becomes the current one, and the last such session wins. When "current" and a session's
        /// "app" are both missing, both read as "", so that session becomes current. With no match,
        /// GetCurrentSession gives null.
        /// </summary>
        public static Windows.Foundation.IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            var manager = new GlobalSystemMediaTransportControlsSessionManager();
            string path = Environment.GetEnvironmentVariable("ZALTETRA_MEDIA_SESSIONS");
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var data = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object> ?? new Dictionary<string, object>();
                object value;
                string currentApp = data.TryGetValue("current", out value) ? Convert.ToString(value) : "";
                if (data.TryGetValue("sessions", out value) && value is object[])
                    foreach (object item in (object[])value)
                    {
                        var entry = item as Dictionary<string, object>;
                        if (entry == null) continue;
                        var session = new GlobalSystemMediaTransportControlsSession(Text(entry, "app"), Text(entry, "title"), Text(entry, "artist"), Text(entry, "status"));
                        manager.sessions.Add(session);
                        if (session.SourceAppUserModelId == currentApp) manager.current = session;
                    }
            }
            return new Windows.Foundation.CompletedOperation<GlobalSystemMediaTransportControlsSessionManager>(manager);
        }

        private static string Text(Dictionary<string, object> entry, string key)
        {
            object value;
            return entry.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() { return sessions.AsReadOnly(); }
        public GlobalSystemMediaTransportControlsSession GetCurrentSession() { return current; }
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private readonly GlobalSystemMediaTransportControlsSessionMediaProperties properties;
        private readonly GlobalSystemMediaTransportControlsSessionPlaybackInfo playback;

        internal GlobalSystemMediaTransportControlsSession(string app, string title, string artist, string status)
        {
            SourceAppUserModelId = app;
            properties = new GlobalSystemMediaTransportControlsSessionMediaProperties { Title = title, Artist = artist };
            GlobalSystemMediaTransportControlsSessionPlaybackStatus parsed;
            playback = new GlobalSystemMediaTransportControlsSessionPlaybackInfo { PlaybackStatus = Enum.TryParse(status, true, out parsed) ? parsed : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed };
        }

        public string SourceAppUserModelId { get; private set; }
        public Windows.Foundation.IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() { return new Windows.Foundation.CompletedOperation<GlobalSystemMediaTransportControlsSessionMediaProperties>(properties); }
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() { return playback; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; internal set; }
        public string Artist { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
    }
}
