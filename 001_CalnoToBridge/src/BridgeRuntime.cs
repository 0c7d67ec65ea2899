using System;

namespace CalnoTo.Bridge
{
    /// <summary>
    /// The captions module release that CaptionService.InstallAsync downloads from the studio
    /// service: its path there, size and SHA-256.
    /// </summary>
    internal static class BridgeRuntime
    {
        public const string Version = "0.61.0";
        public const string CaptionsUrl = "/downloads/bridge/captions-0.61.0.zip";
        public static long CaptionsSizeBytes { get { throw new NotImplementedException("issue 6"); } }
        public static string CaptionsSha256 { get { throw new NotImplementedException("issue 6"); } }
    }
}
