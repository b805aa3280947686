using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Selrivio.Core;

/// <summary>
/// On/off for the virtual display device. The device is located through typed SetupDi
/// P/Invoke. Enabling (PowerShell Enable-PnpDevice) and disabling (pnputil /disable-device)
/// need administrator rights, so both run as scheduled tasks registered to run as SYSTEM.
/// The first disable that fails to remove the adapter flips the session to best-effort.
/// </summary>
public static class VddPower
{
    /// <summary>
    /// Not readonly because it is passed by ref to SetupDiGetClassDevsW.
    /// </summary>
    private static Guid _displayClassGuid = new Guid("4D36E968-E325-11CE-BFC1-08002BE10318");

    private static readonly nint INVALID_HANDLE_VALUE = new nint(-1);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid classGuid;
        public uint devInst;
        public nint reserved;
    }

    private const string TaskFolder = "Selrivio";
    private const string EnableTask = "VDD Enable";
    private const string DisableTask = "VDD Disable";
    private const string EnableMarker = "Enable-PnpDevice";

    /// <summary>
    /// Process-wide: once a disable demonstrably failed to remove the adapter, stop
    /// waiting out the timeout on every later disable in this run. Retried only on relaunch.
    /// </summary>
    private static bool _disableIneffective;

    private const uint DIGCF_PRESENT = 0x2;
    private const uint SPDRP_HARDWAREID = 0x1;

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevsW(ref Guid classGuid, string? enumerator, nint hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(nint deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, out uint propertyRegDataType, byte[] propertyBuffer, int propertyBufferSize, out int requiredSize);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(nint deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, System.Text.StringBuilder deviceInstanceId, int deviceInstanceIdSize, out int requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint deviceInfoSet);

    public static bool DevNodePresent => InstanceId() != null;

    /// <summary>
    /// The instance id of the ROOT\MttVDD display device, enumerated through typed
    /// setupapi P/Invoke. Null if no such device is present on this machine.
    /// </summary>
    public static string? InstanceId()
    {
        // Only root-enumerated, present devices of the display adapter class are listed.
        nint set = SetupDiGetClassDevsW(ref _displayClassGuid, "ROOT", nint.Zero, DIGCF_PRESENT);
        if (set == INVALID_HANDLE_VALUE) return null;
        try
        {
            // cbSize must equal the struct size or enumeration fails. The same struct is reused
            // for every index, so it is set once.
            SP_DEVINFO_DATA did = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
            for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref did); index++)
            {
                if (!HasOurHardwareId(set, ref did)) continue;
                var sb = new System.Text.StringBuilder(512);
                // The first matching device decides. An id longer than 512 characters makes the
                // call fail and yields null.
                return SetupDiGetDeviceInstanceIdW(set, ref did, sb, sb.Capacity, out _) ? sb.ToString() : null;
            }
            return null;
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>Registers the enable/disable tasks against the current instance id.</summary>
    public static bool RegisterTasks()
    {
        string? id = InstanceId();
        if (id == null) { AppState.Log("vdd power: no devnode — tasks not registered"); return false; }
        try
        {
            // Tasks run as SYSTEM on demand; each embeds its own arguments, captured at registration.
            dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"))!;
            scheduler.Connect();
            dynamic root = scheduler.GetFolder("\\");
            // GetFolder throws when the folder is missing, which is the cue to create it.
            dynamic folder; try { folder = scheduler.GetFolder("\\" + TaskFolder); } catch { folder = root.CreateFolder(TaskFolder); }
            // Flags 6 create or update, so re-registering replaces older tasks; logon type 5 is a
            // service account, matching the SYSTEM principal in the XML. The SDDL gives SYSTEM and
            // Administrators full access and authenticated users only read and execute.
            folder.RegisterTask(EnableTask, TaskXml(EnableExe, EnableArgs(id), "enable"), 6, null, null, 5, "D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)");
            folder.RegisterTask(DisableTask, TaskXml(DisableExe, DisableArgs(id), "disable"), 6, null, null, 5, "D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)");
            AppState.Log("vdd power: tasks registered for " + id);
            return true;
        }
        catch (Exception ex) { AppState.Log("vdd power: task registration failed: " + ex.Message); return false; }
    }

    private static string SysDir => Environment.SystemDirectory;
    private static string EnableExe => Path.Combine(SysDir, @"WindowsPowerShell\v1.0\powershell.exe");
    private static string DisableExe => Path.Combine(SysDir, "pnputil.exe");

    /// <summary>
    /// Single quotes are doubled because the id sits inside a PowerShell single-quoted string, so
    /// a'b becomes 'a''b'.
    /// </summary>
    private static string EnableArgs(string instanceId) =>
        $"-NoProfile -NonInteractive -Command \"{EnableMarker} -InstanceId '{instanceId.Replace("'", "''")}' -Confirm:$false\"";

    private static string DisableArgs(string instanceId) => $"/disable-device \"{instanceId}\"";

    /// <summary>For callers that already run elevated.</summary>
    public static void EnableElevated(string instanceId)
    {
        int rc = RunHidden(EnableExe, EnableArgs(instanceId));
        AppState.Log($"vdd setup: device enable rc={rc}, adapter={VirtualScreenWin.DriverInstalled}");
    }

    /// <summary>
    /// SecurityElement.Escape keeps the path and arguments valid XML; the quotes in the arguments
    /// become &amp;quot;. The principal is the LocalSystem SID, IgnoreNew drops a start while one
    /// run is active, and each run is cut off after one minute.
    /// </summary>
    private static string TaskXml(string exe, string args, string verb) => $@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Description>Selrivio virtual display power ({verb})</Description>
  </RegistrationInfo>
  <Triggers />
  <Principals>
    <Principal id=""Author"">
      <UserId>S-1-5-18</UserId>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <ExecutionTimeLimit>PT1M</ExecutionTimeLimit>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>{System.Security.SecurityElement.Escape(exe)}</Command>
      <Arguments>{System.Security.SecurityElement.Escape(args)}</Arguments>
    </Exec>
  </Actions>
</Task>";

    /// <summary>
    /// Whether both tasks exist and the enable task is the current enable-script form —
    /// false for installs that predate it.
    /// </summary>
    public static bool TasksHealthy()
    {
        try
        {
            dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"))!;
            svc.Connect();
            dynamic folder = svc.GetFolder("\\" + TaskFolder);
            // Called only so a missing disable task throws.
            folder.GetTask(DisableTask);
            // The marker separates the current enable task from older registrations. A missing
            // task throws and lands in the catch, which reports false.
            if (((string)folder.GetTask(EnableTask).Xml).Contains(EnableMarker, StringComparison.Ordinal)) return true;
            AppState.Log("vdd power: enable task is the stale pnputil one — needs re-register");
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Polls until the adapter surfaces (driver init lags the device node). False covers
    /// every failure seam: no device, task missing, or never surfaced.
    /// </summary>
    public static async Task<bool> EnableAsync()
    {
        if (VirtualScreenWin.DriverInstalled) return true;
        if (!DevNodePresent) return false;
        // schtasks /Run only starts the task, so a zero exit says nothing about the device. The
        // adapter is polled afterwards.
        if (RunHidden("schtasks", $"/Run /TN \"{TaskFolder}\\{EnableTask}\"") != 0)
        {
            AppState.Log("vdd power: enable task missing/failed — device stays off");
            return false;
        }
        // 40 polls of 250 ms give the adapter up to about 10 s to appear.
        for (int i = 0; i < 40; i++)
        {
            await Task.Delay(250);
            if (VirtualScreenWin.DriverInstalled) { AppState.Log("vdd power: enabled"); return true; }
        }
        AppState.Log("vdd power: enable ran but adapter never surfaced");
        return false;
    }

    /// <summary>
    /// Waits up to ~2.5s for the adapter to actually go away. Idempotent: no-op when
    /// already off.
    /// </summary>
    public static void DisableBlocking()
    {
        if (!VirtualScreenWin.DriverInstalled) return;
        if (_disableIneffective) { DisableNoWait(); return; }
        if (RunHidden("schtasks", $"/Run /TN \"{TaskFolder}\\{DisableTask}\"") != 0)
        {
            AppState.Log("vdd power: disable task missing/failed — device stays on");
            return;
        }
        // 12 polls of 200 ms block the caller for up to about 2.4 s.
        for (int i = 0; i < 12; i++)
        {
            System.Threading.Thread.Sleep(200);
            if (!VirtualScreenWin.DriverInstalled) { AppState.Log("vdd power: disabled"); return; }
        }
        // Never cleared, so every later disable in this process uses DisableNoWait.
        _disableIneffective = true;
        AppState.Log("vdd power: disable ran but adapter still up — not waiting again this run");
    }

    /// <summary>Variant for exit paths: starts the disable task without waiting for the adapter to go away.</summary>
    public static void DisableNoWait()
    {
        if (!VirtualScreenWin.DriverInstalled) return;
        // A 4 s bound on schtasks keeps exit paths from stalling.
        int rc = RunHidden("schtasks", $"/Run /TN \"{TaskFolder}\\{DisableTask}\"", 4000);
        if (rc != 0) AppState.Log("vdd power: exit-time disable task missing/failed");
    }

    private static int RunHidden(string exe, string args, int timeoutMs = 15000)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo { FileName = exe, Arguments = args, UseShellExecute = false, CreateNoWindow = true });
            // A process that fails to start or outlives the timeout yields -1, the same as any
            // failure. It is not killed on timeout.
            return p == null ? -1 : p.WaitForExit(timeoutMs) ? p.ExitCode : -1;
        }
        catch { return -1; }
    }

    /// <summary>
    /// An element's own ROOT\MttVDD hardware id read via registry property queries.
    /// </summary>
    private static bool HasOurHardwareId(nint set, ref SP_DEVINFO_DATA did)
    {
        // Compared case-insensitively, so ROOT\MTTVDD also matches.
        // A hardware-id list over 2048 bytes makes the query fail, and the device is treated as
        // not ours.
        byte[] buf = new byte[2048];
        int required;
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref did, SPDRP_HARDWAREID, out _, buf, buf.Length, out required))
            return false;
        // The property is REG_MULTI_SZ, UTF-16 strings separated by nulls, and required is in
        // bytes. Empty entries from the terminating nulls are dropped.
        foreach (string value in System.Text.Encoding.Unicode.GetString(buf, 0, Math.Max(0, required))
                                  .Split('\0', StringSplitOptions.RemoveEmptyEntries))
            if (string.Equals(value, VirtualScreenWin.AdapterHardwareId, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
