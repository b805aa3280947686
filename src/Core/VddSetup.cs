using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Selrivio.Core
{
    /// <summary>
    /// One-shot virtual-display driver setup. The driver can't be installed without admin,
    /// so Selrivio relaunches itself elevated with "--setup-vdd" and this runs, then exits.
    /// Creates the MttVDD device node, copies the bundled settings, installs the driver
    /// and registers the power tasks.
    /// </summary>
    public static class VddSetup
    {
        private const string HardwareId = @"Root\MttVDD";
        private const string SettingsDir = @"C:\VirtualDisplayDriver";

        // ----- paths + file availability -----

        public static string DriverDir => Path.Combine(AppContext.BaseDirectory, "drivers", "vdd");
        private static string InfPath => Path.Combine(DriverDir, "MttVDD.inf");
        /// <summary>
        /// Both the INF and the DLL must be present.
        /// </summary>
        public static bool FilesPresent => File.Exists(InfPath) && File.Exists(Path.Combine(DriverDir, "MttVDD.dll"));

        /// <summary>
        /// Parse the bundled INF's "DriverVer = date,version" — null if absent or unreadable.
        /// </summary>
        public static Version? BundledDriverVersion()
        {
            try
            {
                if (!File.Exists(InfPath)) return null;
                var text = File.ReadAllText(InfPath);
                var m = System.Text.RegularExpressions.Regex.Match(text,
                    @"DriverVer\s*=\s*[^,\r\n]*,\s*([0-9][0-9.]*)");
                return m.Success && Version.TryParse(m.Groups[1].Value, out var v) ? v : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Driver version currently installed for our devnode, read via
        /// SetupDiGetDevicePropertyW(DEVPKEY_Device_DriverVersion) — null if absent.
        /// </summary>
        public static Version? InstalledDriverVersion()
        {
            // Only present, root-enumerated display-class devices are listed.
            IntPtr set = SetupDiGetClassDevsW(ref _displayClassGuid, "ROOT", IntPtr.Zero, DIGCF_PRESENT);
            if (set == INVALID_HANDLE_VALUE) return null;
            try
            {
                // cbSize must be set before enumerating; Marshal.SizeOf yields the right size for
                // the running bitness.
                var did = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
                for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref did); i++)
                {
                    if (!HasOurHardwareId(set, ref did)) continue;
                    var key = DevpkeyDriverVersion;
                    var buf = new byte[256];
                    if (SetupDiGetDevicePropertyW(set, ref did, ref key, out _, buf, buf.Length,
                        out int req, 0))
                    {
                        // req is a byte count that includes the terminating null, which TrimEnd
                        // drops. A value longer than 256 bytes makes the call fail, and null is
                        // returned without a retry.
                        var s = Encoding.Unicode.GetString(buf, 0, Math.Max(0, req)).TrimEnd('\0');
                        return Version.TryParse(s, out var v) ? v : null;
                    }
                    // Only the first matching device is consulted; a failed property read gives
                    // null without trying later nodes.
                    return null;
                }
                return null;
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
        }

        /// <summary>
        /// True when the driver is installed and the bundled build is newer — offer the
        /// one-click elevated update at startup.
        /// </summary>
        public static bool DriverUpdateAvailable()
        {
            if (!VddPower.DevNodePresent) return false;
            var bundled = BundledDriverVersion();
            var installed = InstalledDriverVersion();
            // An unknown version on either side means no update is offered.
            return bundled != null && installed != null && bundled > installed;
        }

        /// <summary>True when either the driver or the settings.xml has a newer bundled version.</summary>
        public static bool UpdateAvailable() => DriverUpdateAvailable() || SettingsUpdateAvailable();

        private static string InstalledSettingsPath => Path.Combine(SettingsDir, "vdd_settings.xml");
        private static string BundledSettingsPath => Path.Combine(DriverDir, "vdd_settings.xml");

        /// <summary>Content revision the settings.xml carries (the "selrivio-settings-rev" comment).
        /// 0 = file missing or unreadable, 1 = file without a stamp.</summary>
        private static int SettingsRevision(string path)
        {
            try
            {
                if (!File.Exists(path)) return 0;
                var text = File.ReadAllText(path);
                var m = System.Text.RegularExpressions.Regex.Match(text, @"selrivio-settings-rev:(\d+)");
                // An unstamped file counts as 1, so any bundled stamp of 2 or more replaces it,
                // while a missing file stays at 0.
                return m.Success && int.TryParse(m.Groups[1].Value, out var r) ? r : 1;
            }
            catch { return 0; }
        }

        /// <summary>True when the driver is installed, a settings.xml is installed and the bundled
        /// one carries a higher revision.</summary>
        public static bool SettingsUpdateAvailable()
        {
            if (!VddPower.DevNodePresent) return false;
            int installed = SettingsRevision(InstalledSettingsPath), bundled = SettingsRevision(BundledSettingsPath);
            // A missing installed file (0) never counts as outdated. A missing bundled file (0) is
            // never newer. Example: installed unstamped (1) and bundled rev 3 gives true.
            return installed > 0 && bundled > installed;
        }

        /// <summary>Not installed — launch ourselves elevated to do it. Returns true if the driver is installed afterwards.</summary>
        public static bool RequestElevatedInstall()
        {
            try
            {
                string exe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe)) return false;
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = "--setup-vdd",
                    UseShellExecute = true,
                    Verb = "runas",          // triggers the UAC prompt
                };
                using var p = Process.Start(psi);
                // Waits at most 180 s for the elevated child. Process.Start may return null with
                // shell execute, in which case only the poll below decides.
                p?.WaitForExit(180000);
                // Driver install is async — give the adapter a few seconds to show up.
                for (int i = 0; i < 20 && !VirtualScreenWin.DriverInstalled; i++)
                    System.Threading.Thread.Sleep(500);
                // The poll above waits at most 20 × 500 ms = 10 s after the child exits. Success
                // is judged by the adapter appearing, not by the child's exit code.
                return VirtualScreenWin.DriverInstalled;
            }
            catch (Exception ex)
            {
                // A declined UAC prompt surfaces as an exception from Process.Start and lands
                // here.
                AppState.Log("vdd elevate declined/failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The elevated body. Runs once as admin:
        ///   1. copy the bundled settings.xml to C:\VirtualDisplayDriver\
        ///   2. create the Root\MttVDD device node if missing
        ///   3. install via UpdateDriverForPlugAndPlayDevices
        ///   4. register the power tasks and enable the device if it isn't up yet
        /// Returns 0 on success.
        /// </summary>
        public static int RunElevatedSetup()
        {
            // Exit codes: 0 success, 1 unexpected exception, 2 bundled driver files missing, 3
            // devnode creation failed, 4 driver install failed.
            try
            {
                AppState.Log("vdd setup: elevated one-shot starting");

                // On a first install the bundled settings.xml is copied; on an update it is
                // replaced only when the bundled revision is higher (old file kept as .bak).
                CopySettingsXml();

                // The settings copy above runs before this check, and its failures are only
                // logged, so settings can be installed even when the driver files are missing.
                if (!FilesPresent)
                {
                    AppState.Log("vdd setup: bundled driver files missing");
                    return 2;
                }

                // Devnode: reuse the installer-created one when present (keeps a single
                // device — a second node would come up as a duplicate display).
                if (DevNodeExists())
                    AppState.Log("vdd setup: devnode already present — installing driver only");
                else if (!CreateDevNode())
                    return 3;

                // Install driver
                bool reboot = false;
                // UpdateDriverForPlugAndPlayDevices only binds to existing devices with this
                // hardware ID, so the devnode step above must come first. INSTALLFLAG_FORCE
                // installs the bundled INF even when the currently installed driver would
                // otherwise be preferred.
                if (!UpdateDriverForPlugAndPlayDevicesW(IntPtr.Zero, HardwareId, InfPath, INSTALLFLAG_FORCE, ref reboot))
                {
                    // The error is read immediately, before any other call can overwrite it.
                    AppState.Log($"vdd setup: driver install failed (err {Marshal.GetLastWin32Error()})");
                    return 4;
                }
                AppState.Log($"vdd setup: driver installed (reboot={reboot})");

                // Power tasks, then enable the device if it isn't up yet
                VddPower.RegisterTasks();
                var id = VddPower.InstanceId();
                // Enabling is skipped when no instance ID is found or the adapter is already up.
                if (id != null && !VirtualScreenWin.DriverInstalled) VddPower.EnableElevated(id);
                return 0;
            }
            catch (Exception ex)
            {
                AppState.Log($"vdd setup: {ex}");
                return 1;
            }
        }

        // Create C:\VirtualDisplayDriver and copy the bundled settings, or replace an older revision.
        private static void CopySettingsXml()
        {
            try
            {
                var dst = InstalledSettingsPath;
                var src = BundledSettingsPath;
                if (!File.Exists(src)) return;
                if (File.Exists(dst))
                {
                    int cur = SettingsRevision(dst), bundled = SettingsRevision(src);
                    // An unreadable bundled file reads 0, so it never overwrites an existing copy.
                    if (bundled <= cur) return;                       // installed copy is current
                    // The backup is taken before the overwrite. An earlier .bak is replaced, so
                    // only the most recent previous copy survives.
                    File.Copy(dst, dst + ".bak", overwrite: true);    // old file kept as a backup
                    File.Copy(src, dst, overwrite: true);
                    AppState.Log($"vdd setup: settings.xml updated rev {cur} → {bundled} (old file kept as .bak)");
                    return;
                }
                Directory.CreateDirectory(SettingsDir);
                // No overwrite flag is needed; the destination was just found absent.
                File.Copy(src, dst);
                AppState.Log("vdd setup: settings.xml installed");
            }
            catch (Exception ex) { AppState.Log("vdd setup: settings copy failed: " + ex.Message); }
        }

        private static bool DevNodeExists()
        {
            IntPtr set = SetupDiGetClassDevsW(ref _displayClassGuid, "ROOT", IntPtr.Zero, DIGCF_PRESENT);
            if (set == INVALID_HANDLE_VALUE) return false;
            try
            {
                var did = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
                for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref did); i++)
                {
                    if (HasOurHardwareId(set, ref did)) return true;
                }
                return false;
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
        }

        private static bool HasOurHardwareId(IntPtr set, ref SP_DEVINFO_DATA did)
        {
            var buf = new byte[2048];
            // A hardware-ID list longer than 2048 bytes makes the call fail, and the device is
            // treated as not ours.
            if (!SetupDiGetDeviceRegistryPropertyW(set, ref did, SPDRP_HARDWAREID, out _, buf, buf.Length, out int req))
                return false;
            // The hardware ID is a multi-sz list; splitting on nulls and dropping empties removes
            // the terminators, and matching ignores case.
            var s = Encoding.Unicode.GetString(buf, 0, Math.Max(0, req));
            foreach (var part in s.Split('\0', StringSplitOptions.RemoveEmptyEntries))
                if (string.Equals(part, HardwareId, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool CreateDevNode()
        {
            IntPtr set = SetupDiCreateDeviceInfoList(ref _displayClassGuid, IntPtr.Zero);
            if (set == INVALID_HANDLE_VALUE) { AppState.Log("vdd setup: SetupDiCreateDeviceInfoList failed"); return false; }
            try
            {
                var did = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
                // DICD_GENERATE_ID has the system derive a unique instance ID from "Display", so
                // the name need not be unique.
                if (!SetupDiCreateDeviceInfoW(set, "Display", ref _displayClassGuid, null, IntPtr.Zero,
                    DICD_GENERATE_ID, ref did))
                {
                    AppState.Log($"vdd setup: create devinfo failed (err {Marshal.GetLastWin32Error()})");
                    return false;
                }
                // Multi-sz registry property: "Root\MttVDD\0\0".
                var hwid = Encoding.Unicode.GetBytes("Root\\MttVDD\0\0");
                // The length covers both terminators: 11 characters plus 2 nulls is 13 UTF-16
                // characters, or 26 bytes.
                if (!SetupDiSetDeviceRegistryPropertyW(set, ref did, SPDRP_HARDWAREID, hwid, hwid.Length))
                {
                    AppState.Log($"vdd setup: set hwid failed (err {Marshal.GetLastWin32Error()})");
                    return false;
                }
                // DIF_REGISTERDEVICE makes the new node persistent; an unregistered node is
                // dropped when the info list is destroyed in the finally block.
                if (!SetupDiCallClassInstaller(DIF_REGISTERDEVICE, set, ref did))
                {
                    AppState.Log($"vdd setup: register device failed (err {Marshal.GetLastWin32Error()})");
                    return false;
                }
                AppState.Log("vdd setup: devnode created");
                return true;
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
        }

        private static DEVPROPKEY DevpkeyDriverVersion => new DEVPROPKEY
        { fmtid = new Guid("A8B865DD-2E3D-4094-AD97-E593A70C75D6"), pid = 3 };

        #region P/Invoke

        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DICD_GENERATE_ID = 0x00000001;
        private const uint SPDRP_HARDWAREID = 0x00000001;
        private const uint DIF_REGISTERDEVICE = 0x00000019;
        private const uint INSTALLFLAG_FORCE = 0x00000001;

        /// <summary>
        /// Not readonly because the P/Invokes take it by ref.
        /// </summary>
        private static Guid _displayClassGuid = new Guid("4D36E968-E325-11CE-BFC1-08002BE10318");
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA { public int cbSize; public Guid classGuid; public uint devInst; public IntPtr reserved; }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr hwndParent);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, string? enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiCreateDeviceInfoW(IntPtr deviceInfoSet, string deviceName, ref Guid classGuid,
            string? deviceDescription, IntPtr hwndParent, uint creationFlags, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
            uint property, out uint propertyRegDataType, byte[] propertyBuffer, int propertyBufferSize, out int requiredSize);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiSetDeviceRegistryPropertyW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
            uint property, byte[] propertyBuffer, int propertyBufferSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool UpdateDriverForPlugAndPlayDevicesW(IntPtr hwndParent, string hardwareId, string fullInfPath,
            uint installFlags, ref bool rebootRequired);

        // ----- device property read (driver version) -----

        [StructLayout(LayoutKind.Sequential)]
        private struct DEVPROPKEY { public Guid fmtid; public uint pid; }

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDevicePropertyW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
            ref DEVPROPKEY propertyKey, out uint propertyType, byte[] propertyBuffer, int propertyBufferSize,
            out int requiredSize, uint flags);

        #endregion
    }
}
