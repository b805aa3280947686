namespace Selrivio.Core;
// SKELETON (issue 3)
public static class TokenStore
{
    public static string? Get(string key) => null;
    public static void Set(string? value, string key) { }
    public static void Clear() { }
}
public static class DeviceFingerprint
{
    public static string Compute() => "";
}
