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
        public const long CaptionsSizeBytes = 5835;
        public const string CaptionsSha256 = "07dd2a8d4ec1b62e09dcaacfcdb128ea386c3693cfecf6c5b09522cadbc1886b";
    }
}
