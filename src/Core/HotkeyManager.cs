namespace Selrivio.Core;
// SKELETON (issue 5)
public sealed class HotkeyManager
{
    public Action<HotkeyAction>? OnPress;
    public IEnumerable<HotkeyAction> Register() => Array.Empty<HotkeyAction>();
    public void Unregister() { }
    public static bool MessageBeep(uint type) => true;
}
