namespace Selrivio.Core;

/// <summary>Helpers that turn a <see cref="HotkeyAction"/> into its default Ctrl+Alt+&lt;key&gt; combination.</summary>
public static class HotkeyActions
{
    /// <summary>
    /// Both VirtualKey and KeyLabel map any action without its own arm to W through the discard. A
    /// new action added only here, without arms in both switches, would silently share ShowWindow's
    /// combination. The listed order sets the enumeration order for callers.
    /// </summary>
    public static readonly HotkeyAction[] All =
    [
        HotkeyAction.StartStop, HotkeyAction.DepthUp, HotkeyAction.DepthDown, HotkeyAction.DepthReset, HotkeyAction.PinOnTop, HotkeyAction.ShowWindow,
    ];

    /// <summary>The virtual-key code for the action’s letter/digit key.</summary>
    public static uint VirtualKey(this HotkeyAction a)
        => a switch
        {
            HotkeyAction.StartStop => 0x53, // S
            HotkeyAction.DepthUp => 0xDD,   // ]
            HotkeyAction.DepthDown => 0xDB, // [
            HotkeyAction.DepthReset => 0x30, // 0
            HotkeyAction.PinOnTop => 0x50,  // P
            _ => 0x57,                      // W
        };

    /// <summary>The display key name — "S", "]", "[", "0", "P", "W".</summary>
    public static string KeyLabel(this HotkeyAction a)
        => a switch
        {
            HotkeyAction.StartStop => "S",
            HotkeyAction.DepthUp => "]",
            HotkeyAction.DepthDown => "[",
            HotkeyAction.DepthReset => "0",
            HotkeyAction.PinOnTop => "P",
            _ => "W",
        };

    /// <summary>The full default combination — "Ctrl + Alt + S".</summary>
    public static string LongLabel(this HotkeyAction a) => "Ctrl + Alt + " + a.KeyLabel();

    /// <summary>The compact form used on buttons — "Ctrl+Alt+S".</summary>
    public static string ShortLabel(this HotkeyAction a) => "Ctrl+Alt+" + a.KeyLabel();
}
