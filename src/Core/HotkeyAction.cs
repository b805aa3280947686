/*
 * Actions a hotkey can trigger, numbered implicitly 0 to 5 in order.
 */
namespace Selrivio.Core
{
    public enum HotkeyAction
    {
        StartStop, DepthUp, DepthDown, DepthReset, PinOnTop, ShowWindow
    }
}
