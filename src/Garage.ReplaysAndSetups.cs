/*
 * Builds the Replays and Setups pages of the Garage window and installs mod files by sending named
 * requests through the window's Call and Act helpers and showing the returned row dictionaries in
 * grids. Each page method receives the navigation generation it started under and abandons its
 * work if the generation changed while its data was loading. Replay actions live on a ReplayView
 * whose selected delegate reads the grid selection only when a button is clicked. InstallFiles
 * sends each archive alone and all loose files together to content/install, and asks the user
 * before retrying with overwrite when a conflict is reported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

public partial class Garage : Window {
	/// <summary>
	/// mine is compared with generation after the await, so a page the user has already left never
	/// draws into the current page.
	/// </summary>
	private async Task ReplaysPage(int mine) {
		ReplayView view = new ReplayView() {
			owner = this
		};
		Dictionary<string, object> data = await this.Call("replays", null);
		if (mine != this.generation) {
			return;
		}
		this.PageTitle("Replays", "Return to your favourite moments.");
		WrapPanel bar = this.Bar(this.page);
		bar.Children.Add(this.Btn("Refresh", this.RefreshReplays, false));
		bar.Children.Add(this.Btn("Open replay folder", this.OpenReplayFolder, false));
		view.search = this.Input("Search replays", "", false);
		this.page.Children.Add(view.search);
		// The full row list is kept on the view so that Filter can always filter from the complete
		// set, not from the already narrowed grid.
		view.rows = Garage.Rows(data, "replays");
		view.table = this.Table(this.page, view.rows, new string[]{"car", "track", "filename", "recorded", "size"});
		view.search.TextChanged += view.Filter;
		// Binding to Current means each action reads the row selected at click time, falling back
		// to Garage.throwSelect when no dictionary row is selected.
		view.selected = view.Current;
		WrapPanel actions = this.Bar(this.page);
		Button watch = this.Btn("Watch in EVO", view.Watch, false);
		// Watch stays disabled unless the response sets playback_available.
		watch.IsEnabled = Garage.B(data, "playback_available");
		actions.Children.Add(watch);
		actions.Children.Add(this.MenuButton("Replay tools", new MenuItem[]{this.MenuAction("Show file", view.ShowFile, null), this.MenuAction("Keep autosave", view.KeepAutosave, null)}));
		this.page.Children.Add(this.Text("Playback requires EVO running with its Replay Gallery open. Close EVO before keeping an autosave.", 12d, false));
	}

	private Task RefreshReplays() {
		// Navigating to the current page runs its page method again, which fetches fresh data.
		return this.Navigate(this.current);
	}

	private Task OpenReplayFolder() {
		return this.Act("replays/reveal", null, "Replay folder opened", false);
	}

	/// <summary>
	/// The replay list of the Replays page: the search narrows it, and each action reads the
	/// selected row when clicked.
	/// </summary>
	private sealed class ReplayView {
		public Garage owner;
		public TextBox search;
		public List<Dictionary<string, object>> rows;
		public DataGrid table;
		public Func<Dictionary<string, object>> selected;
		// Matches the whole serialized row, so fields without a column count too.
		public void Filter(object s, TextChangedEventArgs e) {
			// An empty search matches every row, because IndexOf with an empty string returns 0.
			this.table.ItemsSource = this.rows.Where(x => this.owner.json.Serialize(x).IndexOf(this.search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
		}
		public Dictionary<string, object> Current() {
			return this.table.SelectedItem as Dictionary<string, object> ?? Garage.throwSelect();
		}
		public Task Watch() {
			// A selected row without an id sends an empty string as the id.
			return this.owner.Act("replays/watch", Garage.D(new object[]{"id", Garage.S(this.selected(), "id", "")}), "Replay opened", false);
		}
		public Task ShowFile() {
			return this.owner.Act("replays/reveal", Garage.D(new object[]{"id", Garage.S(this.selected(), "id", "")}), "Replay selected in Explorer", false);
		}
		public Task KeepAutosave() {
			return this.owner.Act("replays/keep", Garage.D(new object[]{"id", Garage.S(this.selected(), "id", "")}), "Saved copy kept", true);
		}
	}

	private async Task SetupsPage(int mine) {
		Dictionary<string, object> data = await this.Call("setups", null);
		if (mine != this.generation) {
			return;
		}
		this.PageTitle("Your setups", null);
		this.page.Children.Add(this.Text("One collection per car, shared across all tracks. Look for Shared - setups in EVO’s pit menu.", 13d, false));
		WrapPanel bar = this.Bar(this.page);
		bar.Children.Add(this.Btn("Refresh", async delegate {
			await this.Navigate(this.current);
		}, false));
		bar.Children.Add(this.Btn("Sync setups across all tracks", async delegate {
			await this.Act("setups/unify", null, "Setup library synchronized; live game writes wait until EVO closes", true);
		}, true));
		StackPanel left = new StackPanel();
		StackPanel right = new StackPanel();
		this.page.Children.Add(this.Split(left, right, 350d));
		StackPanel card = this.Card(left, "Save to library");
		// The setup choices come from the "native" rows of the response, converted by
		// ToSetupChoice.
		ComboBox source = this.Select("Existing car setup", Garage.Rows(data, "native").Select(Garage.ToSetupChoice), null);
		card.Children.Add(source);
		TextBox title = this.Input("Setup name", "", false);
		this.Field(card, "Library setup name", title, 300d);
		TextBox notes = this.Input("Setup notes", "", true);
		this.Field(card, "Notes", notes, 300d);
		// Picking a source setup overwrites anything already typed into the name box.
		source.SelectionChanged += delegate (object s, SelectionChangedEventArgs e) {
			title.Text = Garage.S(Garage.Selected(source).Data, "name", "");
		};
		card.Children.Add(this.Btn("Save to library", async delegate {
			// The selection is read when the button is clicked, not when the page is built.
			await this.Act("setups/save", Garage.D(new object[]{"id", Garage.Selected(source).Value, "title", title.Text, "notes", notes.Text}), "Setup saved", true);
		}, true));
		List<Dictionary<string, object>> library = Garage.Rows(data, "library");
		TextBox search = this.Input("Search setup library", "", false);
		right.Children.Add(search);
		DataGrid table = this.Table(right, library, new string[]{"title", "car", "source_track", "notes"});
		search.TextChanged += delegate (object s, TextChangedEventArgs e) {
			table.ItemsSource = library.Where(x => this.json.Serialize(x).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
		};
	}

	private async Task InstallFiles(string[] files) {
		// An empty selection returns at once and leaves the status text unchanged.
		if (files.Length == 0) {
			return;
		}
		this.status.Text = "Installing mod files…";
		Dictionary<string, object> plugins = await this.Call("plugins", null);
		// The check runs before any file is copied, so a running game stops the whole install.
		if (Garage.B(plugins, "running")) {
			throw new InvalidOperationException("Close EVO before installing mods.");
		}
		// Only the last extension is tested, so "a.tar.gz" counts as an archive. For example,
		// a.zip, b.json and c.kspkg give the groups [a.zip] and [b.json, c.kspkg].
		string[] loose = files.Where(x => !new string[]{".zip", ".tar", ".tgz", ".gz"}.Contains(Path.GetExtension(x).ToLowerInvariant())).ToArray();
		List<string[]> groups = files.Except(loose).Select(x => new string[]{x}).ToList();
		if (loose.Length > 0) {
			groups.Add(loose);
		}
		foreach (string[] group in groups) {
			string temp = null;
			try {
				string path = group[0];
				// Two or more loose files are copied into a fresh temp folder so that one install
				// call receives all of them; a single loose file is sent by its own path.
				if (group.Length > 1) {
					temp = Path.Combine(Path.GetTempPath(), "EVO-Garage-install-" + Guid.NewGuid());
					Directory.CreateDirectory(temp);
					foreach (string file in group) {
						string target = Path.Combine(temp, Path.GetFileName(file));
						// Files with the same name from different folders would collide in the
						// flat temp folder, so this throws and ends the whole loop.
						if (File.Exists(target)) {
							throw new IOException("Duplicate filename in this selection.");
						}
						File.Copy(file, target);
					}
					path = temp;
				}
				Dictionary<string, object> result = await this.bridge.Call("content/install", Garage.D(new object[]{"path", path}));
				if (!Garage.B(result, "ok")) {
					string error = Garage.S(result, "error", this.json.Serialize(result));
					// Any other failure is thrown. A failure counts as a conflict only if the
					// error mentions "exist", lists conflicts or sets need_confirm.
					if (error.IndexOf("exist", StringComparison.OrdinalIgnoreCase) < 0 && Garage.Arr(result, "conflicts").Count <= 0 && !Garage.B(result, "need_confirm")) {
						throw new InvalidOperationException(error);
					}
					if (MessageBox.Show(this, error + "\nReplace the existing mod?", "Replace mod", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) {
						// Declining skips only this group; the groups after it are still installed.
						continue;
					}
					// The result of the overwrite retry is not checked here.
					await this.Call("content/install", Garage.D(new object[]{"path", path, "overwrite", true}));
				}
			} finally {
				// Runs after a throw or a continue too, so each temp folder is removed.
				if (temp != null && Directory.Exists(temp)) {
					Directory.Delete(temp, true);
				}
			}
		}
		this.status.Text = "Mod installation complete";
		// The Mods page is opened only after every group has been handled.
		await this.Navigate("Mods");
	}

	private async Task AddMods() {
		OpenFileDialog dialog = new OpenFileDialog() {
			Filter = "EVO mods|*.kspkg;*.json;*.zip;*.tar;*.tgz;*.gz",
			Multiselect = true
		};
		if (dialog.ShowDialog(this) == true) {
			await this.InstallFiles(dialog.FileNames);
		}
	}

	private sealed class PluginToggle {
		public DataGrid table;
		public Garage owner;
		public async Task Toggle() {
			Dictionary<string, object> row = this.table.SelectedItem as Dictionary<string, object>;
			// Same fallback as ReplayView.Current when no dictionary row is selected.
			if (row == null) {
				row = Garage.throwSelect();
			}
			await this.owner.Act("plugins/toggle", Garage.D(new object[]{"id", Garage.S(row, "id", "")}), "Plugin changed for next launch", true);
		}
	}
}
