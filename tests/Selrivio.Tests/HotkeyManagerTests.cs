/*
 * Checks that HotkeyManager registers its global hotkeys, reports the ones another program holds,
 * delivers each press on a thread other than the caller's, and releases everything on Unregister.
 * The test narrows the native taken-hotkey setting to one combination and writes a combination
 * into the press file to trigger a press. Afterwards it restores the all-taken setting so that
 * later tests do not hold the keys.
 */
using System.Collections.Concurrent;
using Selrivio.Core;

namespace Selrivio.Tests;

[CollectionDefinition(nameof(HotkeyManagerTests), DisableParallelization = true)]
public class HotkeysAlone;

// Runs alone, as the hotkeys are global to the process (see TestEnvironment).
[Collection(nameof(HotkeyManagerTests))]
public class HotkeyManagerTests
{
    [Fact]
    public void Registers_reports_a_taken_key_and_delivers_a_press_on_its_own_thread()
    {
        // Only ctrl+alt+P counts as taken, so Register is expected to report PinOnTop alone.
        TestEnvironment.setenv("SELRIVIO_TAKEN_HOTKEYS", "ctrl+alt+P", 1);
        var hotkeys = new HotkeyManager();
        var presses = new BlockingCollection<(HotkeyAction Action, int Thread)>();
        hotkeys.OnPress = a => presses.Add((a, Environment.CurrentManagedThreadId));
        try
        {
            Assert.Equal([HotkeyAction.PinOnTop], hotkeys.Register());
            // Registering again first lets go of the keys it holds.
            Assert.Equal([HotkeyAction.PinOnTop], hotkeys.Register());

            File.WriteAllText(TestEnvironment.HotkeyPressFile, "ctrl+alt+]\n");
            // The press arrives asynchronously after the file is written, so the test waits up to
            // 5 s instead of asserting at once.
            Assert.True(presses.TryTake(out var press, 5000));
            Assert.Equal(HotkeyAction.DepthUp, press.Action);
            Assert.NotEqual(Environment.CurrentManagedThreadId, press.Thread);

            // Unregister frees every combination for another registrant.
            hotkeys.Unregister();
            var other = new HotkeyManager();
            Assert.Equal([HotkeyAction.PinOnTop], other.Register());
            other.Unregister();
        }
        finally
        {
            hotkeys.Unregister();
            // This runs even when an assert fails, so every combination counts as taken again for
            // the rest of the run.
            TestEnvironment.setenv("SELRIVIO_TAKEN_HOTKEYS", TestEnvironment.AllHotkeys, 1);
        }
    }
}
