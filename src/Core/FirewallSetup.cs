using System.Diagnostics;

namespace Selrivio.Core;

/// <summary>
/// Inbound rule for the Remote Screen port. Adding a rule needs admin, so when it is missing
/// Selrivio relaunches itself elevated with "--setup-firewall" (as VddSetup does for the driver);
/// that copy adds the rule with netsh and exits.
/// </summary>
public static class FirewallSetup
{
    private const string RuleName = "Selrivio Remote Screen";

    public static Task EnsureRuleAsync() => Task.Run(() =>
    {
        int rc = Netsh($"advfirewall firewall show rule name=\"{RuleName}\"");
        // 0: the rule exists. -1: netsh did not run, so an elevated copy could not run it either.
        if (rc <= 0) return;
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = Environment.ProcessPath,
                Arguments = "--setup-firewall",
                UseShellExecute = true,
                Verb = "runas",          // triggers the UAC prompt
            });
            p?.WaitForExit(60000);
            AppState.Log($"firewall: elevated setup rc={(p is { HasExited: true } ? p.ExitCode : -1)}");
        }
        catch (Exception ex)
        {
            // A declined UAC prompt surfaces as an exception from Process.Start.
            AppState.Log("firewall elevate declined/failed: " + ex.Message);
        }
    });

    /// <summary>The elevated body: add the rule for this program and port. Returns netsh's exit code.</summary>
    public static int RunElevatedSetup()
    {
        int rc = Netsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP" +
                       $" localport={RemoteHost.DefaultPort} program=\"{Environment.ProcessPath}\" enable=yes");
        AppState.Log($"firewall setup: add rule rc={rc}");
        return rc;
    }

    // -1 when netsh does not start or outlives 15 s.
    private static int Netsh(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo { FileName = "netsh", Arguments = args, UseShellExecute = false, CreateNoWindow = true });
            return p == null ? -1 : p.WaitForExit(15000) ? p.ExitCode : -1;
        }
        catch (Exception ex)
        {
            AppState.Log("firewall: netsh failed: " + ex.Message);
            return -1;
        }
    }
}
