using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Selrivio.Core;

public static class UpdateCheck
{
    /// <summary>The version this build was compiled as (csproj &lt;Version&gt;).</summary>
    public const string AppVersion = "1.3.0";

    /// <summary>
    /// Parts compare numerically, and a missing or non-numeric part counts as 0, so "1.10" is newer
    /// than "1.9" and "1.3" equals "1.3.0".
    /// </summary>
    public static bool IsNewer(string remote, string local)
    {
        var remoteParts = remote.Split('.');
        var localParts = local.Split('.');
        int n = Math.Max(remoteParts.Length, localParts.Length);
        for (int i = 0; i < n; i++)
        {
            int r = i < remoteParts.Length && int.TryParse(remoteParts[i], out var rv) ? rv : 0;
            int l = i < localParts.Length && int.TryParse(localParts[i], out var lv) ? lv : 0;
            if (r != l) return r > l;
        }
        return false;
    }

    /// <summary>(version, file) when a Windows build is strictly newer than
    /// <see cref="AppVersion"/>. The file is null when the release has no
    /// usable download (missing url or checksum).</summary>
    public static async Task<(string Version, AppUpdatePayload? Update)?> FetchNewerVersion()
    {
        var response = await BackendClient.Shared.AppVersions();
        // An equal version gives null.
        if (!IsNewer(response.Win, AppVersion)) return null;
        // The version is still returned without a usable file, so callers can tell a newer release
        // exists.
        var update = response.WinUpdate is { Url.Length: > 0, Sha256.Length: > 0 } w ? w : null;
        return (response.Win, update);
    }
}
