using System.Diagnostics;
using Microsoft.Win32;

namespace Selrivio.Core;

/// <summary>
/// Windows clamps SetDeviceGammaRamp to ramps near identity unless GdiIcmGammaRange under the
/// ICM key is 256. Setting it needs admin rights (a self-elevated helper run) and a reboot.
/// </summary>
public static class GammaBlackout
{
    private const string IcmKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ICM";
    private const string RangeValue = "GdiIcmGammaRange";

    /// <summary>Whether the full gamma range is allowed; false where the registry cannot be read.</summary>
    public static bool IsRegistryEnabled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(IcmKey);
            return key?.GetValue(RangeValue) is int range && range >= 256;
        }
        catch { return false; }
    }

    /// <summary>Relaunches this program elevated with --setup-blackout=1|0. True when the registry holds the wanted state afterwards.</summary>
    public static bool RequestElevatedChange(bool enable)
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--setup-blackout=" + (enable ? "1" : "0"),
                UseShellExecute = true,
                Verb = "runas",          // triggers the UAC prompt
            });
            p?.WaitForExit(60000);
            return IsRegistryEnabled() == enable;
        }
        catch (Exception ex)
        {
            // A declined UAC prompt surfaces as an exception from Process.Start.
            AppState.Log("blackout elevate declined/failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>The elevated helper's body: writes or removes the value.</summary>
    public static void ApplyRegistry(bool enable)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(IcmKey);
            if (enable) key.SetValue(RangeValue, 256, RegistryValueKind.DWord);
            else key.DeleteValue(RangeValue, throwOnMissingValue: false);
            AppState.Log($"blackout: registry {RangeValue} {(enable ? "set to 256" : "removed")}");
        }
        catch (Exception ex)
        {
            AppState.Log("blackout: registry change failed — " + ex.Message);
        }
    }
}
