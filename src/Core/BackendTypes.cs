using System.Text.Json.Serialization;

namespace Selrivio.Core;

/// <summary>
/// Status 0 is only produced by Offline(). Code is the short machine-readable reason, and the
/// message is the human text.
/// </summary>
public sealed class BackendException(int status, string code, string message, ErrorDetails? details) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public ErrorDetails? Details { get; } = details;

    /// <summary>
    /// Status 0 is never a 401, so a transport failure during a refresh propagates unchanged.
    /// </summary>
    public static BackendException Offline() => new(0, "OFFLINE", "Can't reach the server", null);
}

public sealed record ErrorDetails
{
    /// <summary>
    /// Times are kept as the raw strings sent. Any parsing is left to whoever reads them.
    /// </summary>
    [JsonPropertyName("server_time")] public string? ServerTime { get; init; }
    [JsonPropertyName("cooldown_until")] public string? CooldownUntil { get; init; }
    [JsonPropertyName("eula_version")] public string? EulaVersion { get; init; }
}

public sealed record BackendUser
{
    /// <summary>
    /// Defaults to "" so that a reply without an email never leaves the property null.
    /// </summary>
    [JsonPropertyName("email")] public string Email { get; init; } = "";
}

public sealed record LoginResponse
{
    /// <summary>
    /// Every member is nullable, so a missing field stays distinguishable. A bool? keeps "absent"
    /// apart from an explicit false.
    /// </summary>
    [JsonPropertyName("mfa_required")] public bool? MfaRequired { get; init; }
    [JsonPropertyName("mfa_token")] public string? MfaToken { get; init; }
    [JsonPropertyName("access_token")] public string? AccessToken { get; init; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; init; }
    [JsonPropertyName("user")] public BackendUser? User { get; init; }
}

public sealed record SessionResponse
{
    /// <summary>
    /// Unlike LoginResponse, missing fields here read as "" or an empty user rather than null.
    /// </summary>
    [JsonPropertyName("access_token")] public string AccessToken { get; init; } = "";
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; init; } = "";
    [JsonPropertyName("user")] public BackendUser User { get; init; } = new();
}

public sealed record EulaPair
{
    [JsonPropertyName("accepted_version")] public string? AcceptedVersion { get; init; }
    [JsonPropertyName("current_version")] public string CurrentVersion { get; init; } = "";
}

public sealed record EntitlementResponse
{
    [JsonPropertyName("license_token")] public string LicenseToken { get; init; } = "";
    [JsonPropertyName("eula")] public EulaPair? Eula { get; init; }
}

/// <summary>
/// A null limit is no cap.
/// </summary>
public sealed record PlanLimits
{
    /// <summary>
    /// This is one shared instance. Its members are init-only, so it can't be changed, and `with`
    /// makes a copy.
    /// </summary>
    public static PlanLimits Unlimited { get; } = new();

    /// <summary>
    /// Depth is the only fractional limit. The other limits are whole numbers.
    /// </summary>
    [JsonPropertyName("depth_max")] public double? DepthMax { get; init; }
    [JsonPropertyName("fps_max")] public int? FpsMax { get; init; }
    [JsonPropertyName("capture_max_h")] public int? CaptureMaxH { get; init; }
    [JsonPropertyName("convert_seconds")] public int? ConvertSeconds { get; init; }
    [JsonPropertyName("cooldown_seconds")] public int? CooldownSeconds { get; init; }
}

/// <summary>
/// The payload of a license token; Exp is in Unix seconds.
/// </summary>
public sealed record LicenseClaims
{
    /// <summary>
    /// A missing exp reads as 0, which is the Unix epoch itself.
    /// </summary>
    [JsonPropertyName("exp")] public long Exp { get; init; }
    [JsonPropertyName("plan")] public string Plan { get; init; } = "";
    /// <summary>
    /// A license without "limits" falls back to Unlimited, so it is read as having no caps.
    /// </summary>
    [JsonPropertyName("limits")] public PlanLimits Limits { get; init; } = PlanLimits.Unlimited;
    [JsonPropertyName("trial_end")] public string? TrialEnd { get; init; }
}

/// <summary>
/// The payload of a grant token; Exp is in Unix seconds.
/// </summary>
public sealed record GrantClaims
{
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("exp")] public long Exp { get; init; }
}
