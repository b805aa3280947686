using System.Text.Json;

namespace Selrivio.Core;

/// <summary>A phone the user allowed once. It reconnects by proving it holds Secret.</summary>
public sealed class RemoteDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime LastSeen { get; set; }
    public string Secret { get; set; } = "";
}

/// <summary>
/// Paired phones, kept in remote_devices.json beside settings.json. All returns a copy, so a
/// binding that receives a new list after Changed redraws.
/// </summary>
public static class RemoteDeviceStore
{
    public static event Action? Changed;

    private static readonly object Gate = new();
    private static List<RemoteDevice>? _devices;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selrivio", "remote_devices.json");

    public static List<RemoteDevice> All { get { lock (Gate) return new List<RemoteDevice>(Devices); } }

    public static RemoteDevice? Find(string id) { lock (Gate) return Devices.Find(d => d.Id == id); }

    /// <summary>Adds the device, or replaces the stored one with the same Id.</summary>
    public static void Put(RemoteDevice device)
    {
        lock (Gate)
        {
            Devices.RemoveAll(d => d.Id == device.Id);
            Devices.Add(device);
            Save();
        }
        Changed?.Invoke();
    }

    public static bool Remove(string id)
    {
        lock (Gate)
        {
            if (Devices.RemoveAll(d => d.Id == id) == 0) return false;
            Save();
        }
        Changed?.Invoke();
        return true;
    }

    // A missing or unreadable file gives an empty list, as Settings.Load does.
    private static List<RemoteDevice> Devices
    {
        get
        {
            if (_devices != null) return _devices;
            try
            {
                if (File.Exists(FilePath))
                    _devices = JsonSerializer.Deserialize<List<RemoteDevice>>(File.ReadAllText(FilePath));
            }
            catch (Exception e) { AppState.Log($"remote devices load failed: {e.Message}"); }
            return _devices ??= new List<RemoteDevice>();
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_devices));
        }
        catch (Exception e) { AppState.Log($"remote devices save failed: {e.Message}"); }
    }
}
