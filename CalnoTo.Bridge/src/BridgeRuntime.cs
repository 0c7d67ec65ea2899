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
        public const long CaptionsSizeBytes = 6475;
        public const string CaptionsSha256 = "b16d8483b7ed05501fe0938e9959ba589972739f7f29ff0ffb654bfc873272cf";
    }
}
