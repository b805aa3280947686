using Vortice.Direct3D11;
namespace Selrivio.Core;
// SKELETON (issue 6)
public sealed class RemoteHost
{
    public enum PhaseKind { Off, Waiting, Confirm, Connected, NoGlasses, Dropped }
    public sealed record Phase(PhaseKind Kind, string Name);
    public Action<Phase>? OnPhase;
    public Action<int, int, string?>? OnGlassesDisplay;
    public void StartListening() { }
    public void StopListening() { }
    public void Revoke(string id) { }
    public (int, int)? GlassesSize => null;
    public (ID3D11RenderTargetView, int, int)? TryBeginFrame() => null;
    public void FrameReady() { }
    public void EndStreaming(string? reason) { }
    public void PairingWindowClosed() { }
    public string NewPairingToken() => "";
    public string CurrentPIN => "";
    public void ConfirmPairing(bool allow) { }
    public static IReadOnlyList<string> LocalIPv4s() => Array.Empty<string>();
}
public sealed class RemoteDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime LastSeen { get; set; }
}
public static class RemoteDeviceStore
{
    public static event Action? Changed;
    public static List<RemoteDevice> All => new();
}
public static class RemoteDiag
{
    public static string CommitLabel() => "";
    public static string MemoryLabel() => "";
    public static string CpuLabel() => "";
}
public static class RemoteSelfTest
{
    public static bool Run() => false;
}
public static class FirewallSetup
{
    public static Task EnsureRuleAsync() => Task.CompletedTask;
    public static int RunElevatedSetup() => 1;
}
public sealed partial class AppState
{
    private Task StartRemotePipelineAsync() => Task.CompletedTask;
}
