using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selrivio.Core;

/// <summary>
/// Sign-in and licence values (access, refresh, email, license, clock_skew, session_end,
/// cooldown), persisted as one JSON object in %LocalAppData%\Selrivio\tokens.json beside
/// settings.json. Set with a null value removes the key; Clear removes them all.
/// </summary>
public static class TokenStore
{
    private static readonly object Lock = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selrivio", "tokens.json");

    public static string? Get(string key)
    {
        lock (Lock) return Load().GetValueOrDefault(key);
    }

    public static void Set(string? value, string key)
    {
        lock (Lock)
        {
            var all = Load();
            if (value is null) all.Remove(key);
            else all[key] = value;
            Save(all);
        }
    }

    public static void Clear()
    {
        lock (Lock)
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception e) { AppState.Log($"token store clear failed: {e.Message}"); }
        }
    }

    /// <summary>A missing or corrupt file reads as empty.</summary>
    private static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) { AppState.Log($"token store load failed: {e.Message}"); }
        return new();
    }

    private static void Save(Dictionary<string, string> all)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch (Exception e) { AppState.Log($"token store save failed: {e.Message}"); }
    }
}

/// <summary>
/// A stable per-machine id: the SHA-256 (lower-case hex) of Windows' MachineGuid, or of the machine
/// name where the registry can't be read.
/// </summary>
public static class DeviceFingerprint
{
    public static string Compute()
    {
        string id;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            id = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch { id = Environment.MachineName; }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
    }
}
