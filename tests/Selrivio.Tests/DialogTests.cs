/*
 * Opens each dialog over a shown headless owner window, answers it through its own buttons or
 * keys, and checks the callback it was given and that its static Current goes back to null once it
 * closes. Press finds the button whose content is exactly the label, clicks it, and runs pending
 * dispatcher jobs so the close has finished before the assertions.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Selrivio.Core;

namespace Selrivio.Tests;

/// <summary>The dialogs, answered through their own buttons and keys over a headless owner window.</summary>
public class DialogTests
{
    /// <summary>
    /// xUnit creates an instance per test, so each test gets a fresh state and owner.
    /// </summary>
    private readonly AppState _state = new();
    private readonly Window _owner = new();

    public DialogTests() => _owner.Show();

    private static List<string?> Texts(Window dialog) =>
        dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

    private static void Press(Window dialog, string label)
    {
        // Single throws unless exactly one button carries that label as its string content.
        dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void ConfirmRunsOnlyFromItsConfirmButton()
    {
        int confirmed = 0;
        void Ask() => ConfirmPopup.Show(_state, _owner, "\uE42A", "#E65259", "Sign out of Selrivio?", "Converting will stop.",
            "Cancel", "Sign Out", true, () => confirmed++);
        Ask();
        Press(ConfirmPopup.Current!, "Cancel");
        // Cancel closes without running the action.
        Assert.Equal((0, null), (confirmed, ConfirmPopup.Current));
        Ask();
        Press(ConfirmPopup.Current!, "Sign Out");
        // Sign Out runs it exactly once and closes.
        Assert.Equal((1, null), (confirmed, ConfirmPopup.Current));
    }

    [AvaloniaFact]
    public void WebLinkAsksBeforeLeavingTheApp()
    {
        WebConfirmPopup.Show(_state, _owner, "User Guide", "/guide");
        var texts = Texts(ConfirmPopup.Current!);
        Assert.Contains("Continue to the website?", texts);
        Assert.Contains("The User Guide will open in your default browser.", texts);
        // The web prompt is a ConfirmPopup, so ConfirmPopup.Current reaches it; Not now closes it.
        Press(ConfirmPopup.Current!, "Not now");
        Assert.Null(ConfirmPopup.Current);
    }

    [AvaloniaFact]
    public void EulaWithNothingPendingOnlyCloses()
    {
        EulaPopup.Show(_state, _owner);
        Assert.Contains("Before you continue", Texts(EulaPopup.Current!));
        // Nobody signed in, so no version is pending and there is nothing to send.
        Press(EulaPopup.Current!, "Accept & Continue");
        Assert.Null(EulaPopup.Current);
    }

    [AvaloniaFact]
    public void NoWideStartOffersHalfSbsAndAnyKeyStarts()
    {
        bool? answer = null;
        Glasses3DCheckPopup.Show(_state, _owner, a => answer = a, Glasses3DCheckPopup.Lead.NoWide);
        var dialog = Glasses3DCheckPopup.Current!;
        Assert.Contains("No Full-SBS mode on this display", Texts(dialog));
        // A Space key raised on the dialog itself counts as any key: the answer is true and the
        // dialog closes.
        dialog.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Space });
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((true, null), (answer, Glasses3DCheckPopup.Current));
    }

    [AvaloniaFact]
    public void SingleHalfStartShowsTheSbsRoutineAndCancelDeclines()
    {
        bool? answer = null;
        Glasses3DCheckPopup.Show(_state, _owner, a => answer = a, Glasses3DCheckPopup.Lead.Applied,
            Glasses3DCheckPopup.ArmedVariant.SingleHalf);
        Assert.Contains("Set your 3D display to Side-by-Side, then press any key on the keyboard", Texts(Glasses3DCheckPopup.Current!));
        Press(Glasses3DCheckPopup.Current!, "Cancel");
        // Cancel answers false.
        Assert.False(answer);
    }

    [AvaloniaFact]
    public void ClosingTheWizardBeforeAPhoneConnectsGivesUpTheMode()
    {
        int givenUp = 0;
        RemoteScreenPopup.Show(_state, _owner, () => givenUp++);
        // The wizard shows a line with both the IP and the PIN.
        Assert.Contains(Texts(RemoteScreenPopup.Current!), t => t!.StartsWith("IP: ") && t.Contains("PIN: "));
        Press(RemoteScreenPopup.Current!, "Close");
        // Closing before any phone connected gives up the mode once.
        Assert.Equal(1, givenUp);
        // Reports a connected phone through the Remote host's OnPhase callback; after that, Done
        // closes without giving up.
        _state.Remote.OnPhase!(new RemoteHost.Phase(RemoteHost.PhaseKind.Connected, "Phone"));
        RemoteScreenPopup.Show(_state, _owner, () => givenUp++);
        Press(RemoteScreenPopup.Current!, "Done");
        Assert.Equal((1, null), (givenUp, RemoteScreenPopup.Current));
    }
}
