/*
 * Window event handlers and backend helpers for Garage. OnLoaded creates the bridge, sends
 * "hello", then shows the Drive view, so every later Call goes through that bridge. Call sends
 * each request and turns a failed reply into an exception; Act adds a status message and an
 * optional reload of the current view. OnClosing keeps the window open until pending settings are
 * saved, then closes it again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Input;
using System.Windows.Interop;
using System.Linq;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

public partial class Garage : Window {
	async Task SetDrivePrimaryTab() {
		pick["via"] = "sp";
		await Navigate("Drive");
	}

	async Task ShowHostedOffline() {
		await Navigate("Online lobbies");
	}

	sealed class RouteAction {
		internal string route;

		internal Garage owner;

		public async Task Open() {
			await owner.Navigate(route);
		}
	}

	async Task ShowAccount() {
		await Navigate("Account");
	}

	async Task ShowPresets() {
		await Navigate("Settings presets");
	}

	/// <summary>
	/// Exceptions are caught here because an async void handler has no caller to pass them to.
	/// </summary>
	async void Window_Drop(object sender, DragEventArgs e) {
		try {
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				await InstallFiles((string[])e.Data.GetData(DataFormats.FileDrop));
			}
		} catch (Exception ex) {
			Error(ex);
		}
	}

	async void OnLoaded(object sender, RoutedEventArgs e) {
		try {
			// The bridge must exist before any Call, so this step comes first.
			bridge = new Bridge();
			await Call("hello");
			await UpdateAccountButton();
			await Navigate("Drive");
			PrefetchLobbies();
			if (Environment.GetCommandLineArgs().Contains("--verify-ui")) {
				await VerifyUI();
			}
		} catch (Exception ex) {
			Error(ex);
		}
	}

	async void OnClosing(object sender, CancelEventArgs e) {
		if (backupBusy) {
			// Cancel must be set before any await, because the close decision is read as soon as
			// the handler yields.
			e.Cancel = true;
			status.Text = "Finish saving or applying settings before closing Garage.";
			return;
		}
		if (settingsDrafts.Count == 0 && settingsDraftFlush.IsCompleted && !DrivePreferencesDirty()) {
			return;
		}
		e.Cancel = true;
		// A second close request during the save is refused without starting another flush.
		if (savingBeforeClose) {
			return;
		}
		savingBeforeClose = true;
		try {
			try {
				await FlushSettingsDrafts();
				Close();
			} catch (Exception ex) {
				Error(ex);
			}
		} finally {
			savingBeforeClose = false;
		}
	}

	async Task<Dictionary<string, object>> Call(string method, Dictionary<string, object> args = null) {
		Dictionary<string, object> response = await bridge.Call(method, args);
		// Only a boolean false "ok" fails; a missing or non-boolean "ok" passes. Example: {"ok":
		// false} throws "Operation failed".
		if (Val(response, "ok", null) is bool && !B(response, "ok")) {
			throw new InvalidOperationException(S(response, "error", "Operation failed"));
		}
		return response;
	}

	async Task Act(string method, Dictionary<string, object> args, string message, bool refresh = false) {
		await Call(method, args);
		status.Text = message;
		if (refresh) {
			// Reopening the current view reloads its data after the change.
			await Navigate(current);
		}
	}

	sealed partial class ButtonAction {
		public Button b;

		public Garage owner;

		public Func<Task> action;
	}

	static Choice ToChoice(Dictionary<string, object> x) {
		// A modded entry labelled "Road" becomes "[Mod] Road"; a missing index gives a null value.
		return new Choice(Val(x, "index", null), (B(x, "modded") ? "[Mod] " : "") + S(x, "label", ""), x);
	}

	static bool IsStock(Dictionary<string, object> x) {
		return !B(x, "modded");
	}

	static string IdOf(Dictionary<string, object> x) {
		return S(x, "id", "");
	}

	static bool IsStockEntry(Dictionary<string, object> x) {
		return !B(x, "modded");
	}

	static bool IsModded(Dictionary<string, object> x) {
		return B(x, "modded");
	}
}
