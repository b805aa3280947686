/*
 * Code-behind for a settings view that follows whichever AppState is its DataContext and drives it
 * from button clicks. Page and tab buttons write index numbers into that state, website links go
 * through a confirmation popup, and the update button runs an async check. When ShowSettings turns
 * false, the account form is reset.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Selrivio.Core;

namespace Selrivio;

public partial class SettingsPane : UserControl
{
	/// <summary>
	/// The state currently subscribed to, kept so its handler can be detached when DataContext
	/// changes.
	/// </summary>
	AppState? _state;

	void OnRemoteRevokeClick(object? sender, RoutedEventArgs e)
	{
		// Each row's DataContext is the RemoteDevice item, so the sender identifies which device
		// to revoke.
		if ((sender as Control)?.DataContext is RemoteDevice device &&
		    DataContext is AppState state)
			state.RevokeRemoteDevice(device.Id);
	}

	public SettingsPane()
	{
		InitializeComponent();
		VersionLine.Text = "Version " + UpdateCheck.AppVersion;
		RemoteList.ItemTemplate = new FuncDataTemplate<RemoteDevice>((_, _) => BuildRemoteDeviceRow());

		DataContextChanged += (_, _) =>
		{
			// Detach from the previous state first, or a replaced state would keep calling
			// OnStateChanged.
			if (_state is not null) _state.PropertyChanged -= OnStateChanged;
			_state = DataContext as AppState;
			if (_state is not null) _state.PropertyChanged += OnStateChanged;
		};
	}

	/// <summary>When settings are closed, reset the account pane so re-opening
	/// it starts from a clean form rather than mid-error or mid-change.</summary>
	void OnStateChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(AppState.ShowSettings)) return;
		// The reset is posted to the UI dispatcher rather than run inside the property-change
		// notification.
		if (_state is { ShowSettings: false } state)
			global::Avalonia.Threading.Dispatcher.UIThread.Post(Account.ResetForm);
	}

	/// <summary>Exits the settings view.</summary>
	void OnBack(object? sender, RoutedEventArgs e)
	{
		if (_state is not null) _state.ShowSettings = false;
	}

	/// <summary>
	/// Page indices: 0 account, 1 general, 2 about, 3 report; GeneralTab uses 0 app, 1 shortcuts, 2
	/// remote.
	/// </summary>
	void OnPageAccount(object? sender, RoutedEventArgs e) { if (_state is not null) _state.SettingsPage = 0; }
	void OnPageGeneral(object? sender, RoutedEventArgs e) { if (_state is not null) _state.SettingsPage = 1; }
	void OnPageAbout(object? sender, RoutedEventArgs e) { if (_state is not null) _state.SettingsPage = 2; }
	void OnPageReport(object? sender, RoutedEventArgs e) { if (_state is not null) _state.SettingsPage = 3; }
	void OnTabApp(object? sender, RoutedEventArgs e) { if (_state is not null) _state.GeneralTab = 0; }
	void OnTabShortcuts(object? sender, RoutedEventArgs e) { if (_state is not null) _state.GeneralTab = 1; }
	void OnTabRemote(object? sender, RoutedEventArgs e) { if (_state is not null) _state.GeneralTab = 2; }

	/// <summary>The panel that hosts the feedback composer.</summary>
	public ReportPane ReportPage { get => Report; }

	/// <summary>Confirm before leaving for a Selrivio website page.</summary>
	void ConfirmWeb(string nameKey, string path)
	{
		// The popup needs an owning Window, so a pane not hosted in one does nothing.
		if (_state is null || VisualRoot is not Window owner) return;
		WebConfirmPopup.Show(_state, owner, _state.L[nameKey], path);
	}

	void OnGuide(object? sender, RoutedEventArgs e) => ConfirmWeb("about_guide", "/guide");
	void OnWebsite(object? sender, RoutedEventArgs e) => ConfirmWeb("web_name_site", "/");
	void OnTerms(object? sender, RoutedEventArgs e) => ConfirmWeb("about_terms", "/legal/terms");
	void OnPrivacy(object? sender, RoutedEventArgs e) => ConfirmWeb("about_privacy", "/legal/privacy");

	void OnLangEn(object? sender, RoutedEventArgs e) => _state?.SetLanguage(thai: false);
	void OnLangTh(object? sender, RoutedEventArgs e) => _state?.SetLanguage(thai: true);

	/// <summary>Ask whether a newer version exists. If one does, an update popup
	/// opens over this pane; otherwise the result is shown as a status line.</summary>
	async void OnCheckUpdate(object? sender, RoutedEventArgs e)
	{
		if (_state is not { } state) return;
		var l = state.L;
		// Disabling the button stops a second check from starting while this one awaits.
		CheckUpdateButton.IsEnabled = false;
		CheckUpdateLabel.Text = l["update_checking"];
		UpdateStatus.IsVisible = false;

		try
		{
			var found = await UpdateCheck.FetchNewerVersion();
			// A null result means no newer version.
			if (found is { } result)
			{
				// Without a Window owner, a found update is not shown at all.
				if (VisualRoot is Window owner)
					UpdatePopup.Show(state, result.Version, owner, result.Update);
			}
			else
			{
				UpdateStatus.Text = l["update_uptodate"];
				UpdateStatus.IsVisible = true;
			}
		}
		catch
		{
			UpdateStatus.Text = l["update_failed"];
			UpdateStatus.IsVisible = true;
		}
		finally
		{
			// The button and label are restored whatever the outcome.
			CheckUpdateButton.IsEnabled = true;
			CheckUpdateLabel.Text = l["update_check"];
		}
	}
}
