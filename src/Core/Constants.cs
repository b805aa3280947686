namespace Selrivio.Core
{
    public static class BackendConfig
    {
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("SELRIVIO_API_URL") ?? "https://api.stereo-vendor.example/v1";
        public const string WebUrl = "https://www.stereo-vendor.example";

        public const string ClientHeader = "windows";
    }

    /// <summary>
    /// Members take implicit values 0 to 4, so reordering them renumbers them. Locked and
    /// NotLoggedIn name None, the plan of a session without a licence.
    /// </summary>
    public enum Plan { None, Trial, Paid, Free, Pro, Locked = None, NotLoggedIn = None }
}
