/*
 * Checks ES256-signed three-part tokens against an embedded public key and turns their claims into
 * license, grant or entitlement values. EntitlementFrom calls Verify, and Verify and VerifyGrant
 * both rely on VerifiedPayload, which decodes segments with Base64UrlDecode. The key is loaded
 * once into static state, and when loading fails every check fails too. Bad input yields null
 * rather than an exception.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace Selrivio.Core;

public sealed record Entitlement(Plan Plan, PlanLimits Limits, DateTimeOffset? TrialEnd)
{
    /// <summary>
    /// Only Trial and Paid count as unlimited; Free and None do not.
    /// </summary>
    public bool IsUnlimited => Plan is Plan.Trial or Plan.Paid;

    public static readonly Entitlement Locked =
        new(Plan.None, PlanLimits.Unlimited, null);
}

public static class LicenseVerifier
{
    // A SubjectPublicKeyInfo PEM, base64-encoded.
    private const string PublicKeyPemBase64 =
        "LS0tLS1CRUdJTiBQVUJMSUMgS0VZLS0tLS0KTUZrd0V3WUhLb1pJemowQ0FRWUlLb1pJemowREFRY0RRZ0FFTXQ2R29GRmJOQ0JWcUY0WTBMTFBlU09OZ3JtMwpkMVdlcWRGTVFyTDBLWkhueUpwTUM4VUYrMEhhdDA1TWgxT3R5Zm1wYlpuV2hXR0t4WXRLYnoxTVhRPT0KLS0tLS1FTkQgUFVCTElDIEtFWS0tLS0tCg==";

    // Imported once. Null when the key cannot be loaded, which turns every
    // license check into "not a license".
    private static readonly ECDsa? PublicKey = LoadKey();

    /// <summary>
    /// Runs once from the static field initializer; a failure is logged and leaves the key null
    /// instead of throwing.
    /// </summary>
    private static ECDsa? LoadKey()
    {
        try
        {
            var pem = Encoding.UTF8.GetString(Convert.FromBase64String(PublicKeyPemBase64));
            var key = ECDsa.Create();
            key.ImportFromPem(pem);
            return key;
        }
        catch (Exception e)
        {
            AppState.Log("license public key load failed: " + e.Message);
            return null;
        }
    }

    // ES256 is two base64url fields (r||s, 64 bytes) over "header.claims".
    private static byte[]? VerifiedPayload(string jwt)
    {
        var parts = jwt.Split('.');
        // Two dots are required, so "a.b" or "a.b.c.d" is rejected before any decoding.
        if (parts.Length != 3 || PublicKey is null) return null;
        var sig = Base64UrlDecode(parts[2]);
        if (sig is null || sig.Length != 64) return null;
        // The signature covers the header and claims segments exactly as they appear in the token,
        // not their decoded bytes.
        var msg = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!PublicKey.VerifyData(msg, sig, HashAlgorithmName.SHA256)) return null;
        // The claims are decoded only after the signature has been checked.
        return Base64UrlDecode(parts[1]);
    }

    public static LicenseClaims? Verify(string jwt)
    {
        try
        {
            var json = VerifiedPayload(jwt);
            if (json is null) return null;
            var claims = JsonSerializer.Deserialize<LicenseClaims>(json);
            if (claims is null) return null;
            // Expiry is in Unix seconds, and equality counts as expired: with Exp 1000 and the
            // current time 1000, the token is rejected.
            if (claims.Exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            return claims;
        }
        catch { return null; }
    }

    public static GrantClaims? VerifyGrant(string jwt)
    {
        try
        {
            var json = VerifiedPayload(jwt);
            if (json is null) return null;
            var claims = JsonSerializer.Deserialize<GrantClaims>(json);
            if (claims is null) return null;
            // A correctly signed token whose type is not a convert grant is refused here.
            if (claims.Type != "convert_grant") return null;
            if (claims.Exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            return claims;
        }
        catch { return null; }
    }

    // Unknown plan strings map to None.
    public static Entitlement? EntitlementFrom(string jwt)
    {
        var claims = Verify(jwt);
        if (claims is null) return null;
        var plan = claims.Plan switch
        {
            "trial" => Plan.Trial,
            "paid" => Plan.Paid,
            "free" => Plan.Free,
            _ => Plan.None,
        };
        // A missing or unparseable trial end becomes null.
        return new Entitlement(plan, claims.Limits, ParseIso(claims.TrialEnd));
    }

    /// <summary>
    /// Text without an offset is read as UTC; anything unparseable gives null.
    /// </summary>
    public static DateTimeOffset? ParseIso(string? s)
        => string.IsNullOrEmpty(s) ? null : DateTimeOffset.TryParse(s,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    private static byte[]? Base64UrlDecode(string s)
    {
        try
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // A 43-character segment gets one '=' and a 42-character one gets two; a remainder of
            // 1 cannot be valid base64, so decoding throws and the method returns null.
            var pad = s.Length % 4; if (pad != 0) s += new string('=', 4 - pad);
            return Convert.FromBase64String(s);
        }
        catch { return null; }
    }
}
