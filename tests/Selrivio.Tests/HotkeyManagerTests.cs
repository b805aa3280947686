using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Selrivio.Core;

namespace Selrivio.Tests;

// The Win32 stand-in reads its hotkey settings from the native environment.
public class HotkeyManagerTests
{
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public void Registers_reports_a_taken_key_and_delivers_a_press_on_its_own_thread()
    {
        string pressFile = Path.Combine(TestEnvironment.DataHome, "hotkey-presses");
        setenv("SELRIVIO_HOTKEY_PRESS", pressFile, 1);
        setenv("SELRIVIO_TAKEN_HOTKEYS", "ctrl+alt+P", 1);
        var hotkeys = new HotkeyManager();
        var presses = new BlockingCollection<(HotkeyAction Action, int Thread)>();
        hotkeys.OnPress = a => presses.Add((a, Environment.CurrentManagedThreadId));
        try
        {
            Assert.Equal([HotkeyAction.PinOnTop], hotkeys.Register());
            // Registering again first lets go of the keys it holds.
            Assert.Equal([HotkeyAction.PinOnTop], hotkeys.Register());

            File.WriteAllText(pressFile, "ctrl+alt+]\n");
            Assert.True(presses.TryTake(out var press, 5000));
            Assert.Equal(HotkeyAction.DepthUp, press.Action);
            Assert.NotEqual(Environment.CurrentManagedThreadId, press.Thread);
        }
        finally
        {
            hotkeys.Unregister();
            setenv("SELRIVIO_TAKEN_HOTKEYS", "", 1);
        }
        // Unregister freed every combination for another registrant.
        var other = new HotkeyManager();
        Assert.Empty(other.Register());
        other.Unregister();
    }
}
