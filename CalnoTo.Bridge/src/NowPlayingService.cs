/*
 * Reads title, artist and play state from one Windows media session and turns them into a six-key
 * dictionary. The session is either the one Windows marks current or the first whose app id equals
 * config.NowPlayingApp. Update builds the new dictionary outside the lock and only swaps the
 * reference inside it, so Report, which copies under the same lock, never sees a half-built
 * result.
 */
using System;
using System.Collections.Generic;
using Windows.Media.Control;

namespace CalnoTo.Bridge
{
    /// <summary>
    /// Reads the track that a media application reports to Windows' system media controls. Update
    /// runs on each poll pass; Report is what the poll sends and the Music tab shows.
    /// </summary>
    internal sealed class NowPlayingService : IDisposable
    {
        private readonly AppConfig config;
        private readonly object sync = new object();
        /// <summary>
        /// Replaced whole by Update and never changed in place, which is what makes the copy taken
        /// in Report consistent.
        /// </summary>
        private Dictionary<string, object> report;

        public NowPlayingService(AppConfig config)
        {
            this.config = config;
            report = Off();
        }

        public void Update()
        {
            Dictionary<string, object> next;
            // Any exception from Read, including one from the session manager request, becomes a
            // not-playing report that carries the error text, so nothing escapes the poll.
            try { next = config.NowPlayingEnabled ? Read() : Off(); }
            catch (Exception error) { next = Track(false, "", "", "", "Медиасессии Windows недоступны: " + error.Message); }
            lock (sync) report = next;
        }

        public Dictionary<string, object> Report()
        {
            // A new dictionary per call, so callers can add or change keys without touching the
            // stored report; its values are strings and booleans, so no mutable object is shared.
            lock (sync) return new Dictionary<string, object>(report);
        }

        /// <summary>
        /// The applications that have a media session now, in the order Windows lists them.
        /// </summary>
        public List<string> Applications()
        {
            var result = new List<string>();
            try
            {
                // Sessions without an id are skipped, and Contains keeps each id once, in the
                // order first seen.
                foreach (var session in Manager().GetSessions())
                    if (!string.IsNullOrEmpty(session.SourceAppUserModelId) && !result.Contains(session.SourceAppUserModelId)) result.Add(session.SourceAppUserModelId);
            }
            catch (Exception error) { Log.Write("Медиасессии Windows: " + error.Message); }
            return result;
        }

        private static GlobalSystemMediaTransportControlsSessionManager Manager()
        {
            // Waits synchronously for the WinRT request; a failure surfaces as an exception, which
            // Update and Applications both catch.
            return GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask().GetAwaiter().GetResult();
        }

        private Dictionary<string, object> Read()
        {
            var manager = Manager();
            string chosen = config.NowPlayingApp ?? "";
            GlobalSystemMediaTransportControlsSession session = null;
            // An empty choice follows the session Windows considers current.
            if (chosen.Length == 0) session = manager.GetCurrentSession();
            else foreach (var item in manager.GetSessions()) if (item.SourceAppUserModelId == chosen) { session = item; break; }
            // With a chosen app that has no session, app still holds the chosen id; with no choice
            // it is empty.
            if (session == null) return Track(false, chosen, "", "", chosen.Length == 0 ? "Сейчас ничего не играет" : "«" + chosen + "» сейчас ничего не играет");
            string app = session.SourceAppUserModelId;
            // Only Playing counts as playing; Paused, Stopped, Changing and every other status
            // give the pause message.
            bool playing = session.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            var properties = session.TryGetMediaPropertiesAsync().AsTask().GetAwaiter().GetResult();
            return Track(playing, app, properties.Title ?? "", properties.Artist ?? "", playing ? "Играет в «" + app + "»" : "«" + app + "» на паузе");
        }

        private Dictionary<string, object> Off()
        {
            return Track(false, "", "", "", "Передача названия трека выключена");
        }

        private Dictionary<string, object> Track(bool playing, string app, string title, string artist, string message)
        {
            // enabled mirrors config when the report is built, including the error report from
            // Update.
            return new Dictionary<string, object> { { "enabled", config.NowPlayingEnabled }, { "playing", playing }, { "app", app }, { "title", title }, { "artist", artist }, { "message", message } };
        }

        public void Dispose() { }
    }
}
