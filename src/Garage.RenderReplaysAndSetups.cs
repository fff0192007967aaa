/*
 * Builds the replay gallery and setup library pages of this window from data fetched with Call,
 * and installs mod files picked in a file dialog. Each render method awaits its fetch, then
 * compares its mine token with generation and stops if they differ, so a page that finishes
 * loading after a newer navigation adds nothing. Installation first checks that EVO is not
 * running. It then sends each archive on its own, and all loose files together through a temporary
 * folder, to the install endpoint. When that endpoint reports a conflict, it asks before retrying
 * with overwrite.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;

public partial class Garage:Window{
    private async Task RenderReplays(int mine) {
        var replays = new ReplayView();
        replays.owner = this;
        Dictionary<string, object> data = await Call("replays", null);
        // The check sits after the await because generation can change while the fetch is pending;
        // without it a stale page would be appended to the current one.
        if(mine != generation) {
            return;
        }
        page.Children.Add(Text("Replay gallery", 24, true));
        WrapPanel tools = Bar(page);
        tools.Children.Add(Btn("Refresh", RefreshReplays, false));
        tools.Children.Add(Btn("Open replay folder", OpenReplayFolder, false));
        replays.search = Input("Search replays", "", false);
        page.Children.Add(replays.search);
        replays.rows = Rows(data, "replays");
        replays.table = Table(page, replays.rows, new string[]{
                "car", "track", "filename", "recorded", "size"});
        replays.search.TextChanged += replays.Filter;
        replays.selected = replays.Current;
        WrapPanel actions = Bar(page);
        Button watch = Btn("Watch in EVO", replays.Watch, false);
        // Watching is possible only when the fetched data reports playback_available as true; the
        // button is otherwise shown but disabled.
        watch.IsEnabled = B(data, "playback_available");
        actions.Children.Add(watch);
        actions.Children.Add(MenuButton("Replay tools", new MenuItem[]{
                MenuAction("Show file", replays.ShowFile, null),
                MenuAction("Keep autosave", replays.KeepAutosave, null)}));
        page.Children.Add(Text(
                "Playback requires EVO running with its Replay Gallery open. "
                + "Close EVO before keeping an autosave.", 12, false));
    }

    private async Task RenderSetups(int mine) {
        Dictionary<string, object> data = await Call("setups", null);
        if(mine != generation) {
            return;
        }
        page.Children.Add(Text("Car setup library", 24, true));
        page.Children.Add(Text(
                "One collection per car, shared across all tracks. "
                + "Look for Shared - setups in EVO’s pit menu.", 13, false));
        WrapPanel bar = Bar(page);
        bar.Children.Add(Btn("Refresh", async () => await Navigate(current), false));
        bar.Children.Add(Btn("Sync setups across all tracks", async () => await Act("setups/unify", null,
                "Setup library synchronized; live game writes wait until EVO closes", true), true));
        var left = new StackPanel();
        var right = new StackPanel();
        page.Children.Add(Split(left, right, 350));
        StackPanel card = Card(left, "Save to library");
        // The dropdown lists the native rows turned into choices by ToSetupChoice; picking one
        // copies its name into the title box, which the user can still edit.
        ComboBox source = Select("Existing car setup", Rows(data, "native").Select(ToSetupChoice), null);
        card.Children.Add(source);
        TextBox title = Input("Setup name", "", false);
        Field(card, "Library setup name", title, 300);
        TextBox notes = Input("Setup notes", "", true);
        Field(card, "Notes", notes, 300);
        source.SelectionChanged += (s, e) => {
            title.Text = S(Selected(source).Data, "name", "");
        };
        // The selection, title and notes are read when the button is clicked, not when the page is
        // built, so later edits are included.
        card.Children.Add(Btn("Save to library", async () => await Act("setups/save", D(new object[]{
                "id", Selected(source).Value, "title", title.Text,
                "notes", notes.Text}), "Setup saved", true), true));
        List<Dictionary<string, object>> library = Rows(data, "library");
        TextBox search = Input("Search setup library", "", false);
        right.Children.Add(search);
        DataGrid table = Table(right, library, new string[]{
                "title", "car", "source_track", "notes"});
        search.TextChanged += (s, e) => {
            // Each filter runs over the full library list, not the previous result, and matches
            // against the JSON of the whole row, ignoring case, so keys match as well as values.
            // An empty search matches every row.
            table.ItemsSource = library.Where(
                x => json.Serialize(x).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        };
    }

    private async Task InstallFiles(string[] files) {
        if(files.Length == 0) {
            return;
        }
        status.Text = "Installing mod files…";
        Dictionary<string, object> plugins = await Call("plugins", null);
        // This check throws before any file is copied or installed.
        if(B(plugins, "running")) {
            throw new InvalidOperationException("Close EVO before installing mods.");
        }
        // The extension is lower-cased, so "pack.ZIP" counts as an archive; "mod.tar.gz" also does
        // because its extension is ".gz". The .kspkg and .json files are loose.
        string[] loose = files.Where(
                x => !new string[]{
                        ".zip", ".tar", ".tgz", ".gz"}.Contains(
                        Path.GetExtension(x).ToLowerInvariant())).ToArray();
        // Archives come first, each in its own batch, and the loose files form one last batch:
        // a.zip, b.json, c.kspkg gives [a.zip] then [b.json, c.kspkg].
        List<string[]> batches = files.Except(loose).Select(x => new string[]{x}).ToList();
        if(loose.Length > 0) {
            batches.Add(loose);
        }
        foreach(string[] batch in batches){
            string staging = null;
            try {
                string path = batch[0];
                // A loose batch of two or more files is copied into a uniquely named temporary
                // folder so the installer gets one path; a single file is sent as is.
                if(batch.Length > 1) {
                    staging = Path.Combine(Path.GetTempPath(), "EVO-Garage-install-" + Guid.NewGuid());
                    Directory.CreateDirectory(staging);
                    foreach(var file in batch){
                        string target = Path.Combine(staging, Path.GetFileName(file));
                        // Two selected files with the same name from different folders would
                        // collide here; the throw ends the whole install, and finally still
                        // deletes the folder.
                        if(File.Exists(target)) {
                            throw new IOException("Duplicate filename in this selection.");
                        }
                        File.Copy(file, target);
                    }
                    path = staging;
                }
                Dictionary<string, object> result = await bridge.Call("content/install", D(new object[]{
                        "path", path}));
                if(!B(result, "ok")) {
                    string error = S(result, "error", json.Serialize(result));
                    // A failure becomes a replace prompt only if the error mentions "exist",
                    // conflicts are listed, or need_confirm is set; any other error is thrown and
                    // stops the remaining batches.
                    if(error.IndexOf("exist", StringComparison.OrdinalIgnoreCase) < 0
                            && Arr(result, "conflicts").Count <= 0 && !B(result, "need_confirm")) {
                        throw new InvalidOperationException(error);
                    }
                    if(MessageBox.Show(this, error + "\nReplace the existing mod?",
                            "Replace mod", MessageBoxButton.YesNo, MessageBoxImage.Question)
                             != MessageBoxResult.Yes) {
                        // Declining the replacement skips only this batch; the remaining batches
                        // are still installed.
                        continue;
                    }
                    // The staging folder still exists during this retry because cleanup happens
                    // only in finally.
                    await Call("content/install", D(new object[]{
                            "path", path, "overwrite", true}));
                }
            }finally{
                // Cleanup runs whether the batch succeeded, was skipped or threw.
                if(staging != null && Directory.Exists(staging)) {Directory.Delete(staging, true);}
            }
        }
        status.Text = "Mod installation complete";
        await Navigate("Mods");
    }

    private async Task TogglePlugin(DataGrid table) {
        // When no row is selected, or the selection is not a dictionary, throwSelect() is
        // evaluated instead.
        Dictionary<string, object> row = table.SelectedItem as Dictionary<string, object>
                ?? throwSelect();
        await Act("plugins/toggle", D(new object[]{
                "id", S(row, "id", "")}),
                "Plugin changed for next launch", true);
    }

    private async Task BrowseMods() {
        var dialog = new OpenFileDialog();
        dialog.Filter = "EVO mods|*.kspkg;*.json;*.zip;*.tar;*.tgz;*.gz";
        dialog.Multiselect = true;
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog installs
        // nothing.
        if(dialog.ShowDialog(this) == true) {
            await InstallFiles(dialog.FileNames);
        }
    }

    private async Task OpenDriftCamera() {
        await Navigate("Drift camera");
    }

}
