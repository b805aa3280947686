/*
 * Checks that LicenseVerifier refuses tokens that do not verify: a malformed string, an unsigned
 * token declaring alg none, and a well-formed ES256 token signed by an unknown key. All three
 * verification calls must return null for each token.
 */
using System.Security.Cryptography;
using System.Text;
using Selrivio.Core;

namespace Selrivio.Tests;

public class LicenseTests
{
    /// <summary>
    /// Base64url as JWTs use it: the padding is dropped, and '-' and '_' replace '+' and '/'.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string B64Url(string s) => B64Url(Encoding.UTF8.GetBytes(s));

    /// <summary>A well-formed ES256 token with future expiry, signed by a key of the test's own.</summary>
    private static string Forged(string claims)
    {
        // A fresh key on each call, so the verifier cannot know it.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signed = B64Url("""{"alg":"ES256","typ":"JWT"}""") + "." + B64Url(claims);
        return signed + "." + B64Url(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Thirty days ahead, so expiry is never the reason a token is refused.
    /// </summary>
    private static readonly long Future = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();

    public static TheoryData<string> Refused() => new()
    {
        "garbage",
        B64Url("""{"alg":"none"}""") + "." + B64Url($$"""{"exp":{{Future}},"plan":"paid"}""") + ".",
        Forged($$"""{"exp":{{Future}},"plan":"paid"}"""),
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void UnverifiedTokensAreNoLicenceAndNoGrant(string token)
    {
        Assert.Null(LicenseVerifier.Verify(token));
        Assert.Null(LicenseVerifier.EntitlementFrom(token));
        Assert.Null(LicenseVerifier.VerifyGrant(token));
    }
}
