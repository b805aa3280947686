namespace Selrivio.Core
{
    public static class BackendConfig
    {
        public const string BaseUrl = "https://api.stereo-vendor.example/v1";
        public const string WebUrl = "https://www.stereo-vendor.example";

        public const string ClientHeader = "windows";
    }

    /// <summary>
    /// Members take implicit values 0 to 3, so reordering them renumbers them.
    /// </summary>
    public enum Plan { None, Trial, Paid, Free }
}
