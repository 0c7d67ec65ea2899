using System.Collections.Generic;

namespace CalnoTo.Bridge
{
    /// <summary>
    /// What the poll loop knows about the studio link, OBS, the avatar and the current track.
    /// </summary>
    internal sealed class BridgeStatus
    {
        public string ServiceState = "disconnected";
        public string ServiceMessage = "";
        public ObsStatus Obs = new ObsStatus();
        public Dictionary<string, object> Avatar = new Dictionary<string, object>();
        public Dictionary<string, object> NowPlaying = new Dictionary<string, object>();
        public string LastSyncAt = "";
    }

    internal sealed class ObsStatus
    {
        public string State = "disconnected";
        public string Version = "";
        public string CurrentScene = "";
        public string WidgetSource = "";
        public string Message = "";
        public Dictionary<string, object> Stream = new Dictionary<string, object>();
    }

    /// <summary>
    /// One frame of the streamer's layout, in studio canvas pixels.
    /// </summary>
    internal sealed class FrameDescriptor
    {
        public string ActivityId = "";
        public string ActivityTitle = "";
        public bool ActivityActive;
        public string Id = "";
        public string Title = "";
        public bool VisibleInOverlay;
        public double X, Y, Width, Height;
        public double CanvasWidth = 1920, CanvasHeight = 1080;
        public bool Camera;
        public string Shape = "rounded";
        public string Fit = "contain";
        public double Radius;
        public double Inset;
    }

    internal sealed class ObsSceneInventory
    {
        public List<string> Scenes = new List<string>();
        public Dictionary<string, List<string>> SourcesByScene = new Dictionary<string, List<string>>();
        public Dictionary<string, List<ObsSourceChoice>> ItemsByScene = new Dictionary<string, List<ObsSourceChoice>>();
    }

    /// <summary>
    /// A scene item offered in the source combo. Copies of one source in a scene show their item
    /// number so they can be told apart.
    /// </summary>
    internal sealed class ObsSourceChoice
    {
        public string Name = "";
        public int Id = -1;
        public bool Duplicate;
        public override string ToString() { return Duplicate ? Name + " · №" + Id : Name; }
    }

    internal sealed class UpdateManifest
    {
        public string Version = "";
        public string DownloadUrl = "";
        public string ReleaseUrl = "";
        public string Sha256 = "";
        public long SizeBytes;
        public string PublishedAt = "";
        public string ReleaseNotes = "";
    }

    internal sealed class AvatarMicrophoneChoice
    {
        public string Key;
        public string Name;
        public override string ToString() { return Name; }
    }
}
