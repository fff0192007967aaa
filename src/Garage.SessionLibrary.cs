/*
 * Builds the page for saved driving session presets. It fetches the preset list once, shows a form
 * that saves the current Drive selection, and shows a searchable table whose selected row fills a
 * detail card with load, delete and rename actions. After each awaited backend call, the captured
 * mine value is compared with generation, and the handler stops if they differ. Every change is
 * followed by navigation, so the list is fetched again instead of rows being edited in place.
 * Loading merges the returned pick into the shared pick dictionary and clears both draft
 * dictionaries before returning to Drive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class Garage : Window
{
    async Task SessionLibrary(int mine)
    {
        // The fetch happens before any controls are built, so an outdated call returns before
        // adding anything to page.
        Dictionary<string,object> state = await Call("drive/presets", null);
        if (mine != generation) return;

        List<Dictionary<string,object>> rows = Rows(state, "items");
        WrapPanel top = Bar(page);
        top.Children.Add(Btn("Back to Drive", async delegate { await Navigate("Drive"); }, false));
        PageTitle("Session presets", "Save a favourite drive and return to it in one click.");
        LibraryText(page, "Save a single-player combination of car, track layout, conditions, assists, camera and final drive. Loading restores the settings without starting EVO.", 13, false);

        StackPanel save = Card(page, "Save your current Drive selection");
        WrapPanel form = Bar(save);
        TextBox name = Input("Session preset name", "", false);
        Field(form, "Preset name", name, 330);
        TextBlock note = LibraryText(save, "Includes your current Drive controls, assist changes and final-drive slider. Apply any camera changes in Settings first; the saved camera values are captured here.", 12, false);
        form.Children.Add(Btn("Save current session", async delegate
        {
            Keyboard.ClearFocus();
            string title = name.Text.Trim();
            // The name match ignores case, so "Track Day" counts as the same preset as "track
            // day". A match triggers the replace prompt and is sent as replace = true.
            Dictionary<string,object> existing = rows.FirstOrDefault(x => string.Equals(S(x, "name", ""), title, StringComparison.OrdinalIgnoreCase));
            if (existing != null && MessageBox.Show(this, "Replace the saved session ‘" + title + "’?", "Replace session", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Each dictionary is copied into a new top-level Dictionary, so later edits to pick or
            // the drafts do not change what this call was given.
            Dictionary<string,object> result = await Call("drive/presets/save", D(
                "name", title,
                "pick", new Dictionary<string,object>(pick),
                "assists", new Dictionary<string,object>(driveAssistDraft),
                "gearing", new Dictionary<string,object>(driveGearingDraft),
                "replace", existing != null));
            if (mine != generation) return;
            // The page is reached again by navigation, so the rows list and the table show what
            // the backend now holds.
            await Navigate("Session presets");
            status.Text = "Session saved" + Notes(result);
        }, true));
        // pick is treated as single player when it has no via entry. Only the note changes here;
        // the save button stays in place.
        if (S(pick, "via", "sp") != "sp") note.Text = "Switch to Single player in Drive before saving a session preset.";

        StackPanel browse = new StackPanel();
        StackPanel right = new StackPanel();
        page.Children.Add(Split(browse, right, 390));
        TextBox search = Input("Search saved sessions", "", false);
        browse.Children.Add(search);
        DataGrid table = Table(browse, rows, "name", "car_label");
        table.Columns[0].Header = "Session";
        table.Columns[1].Header = "Car";
        LibraryText(browse, rows.Count == 0 ? "Your first preset will appear here. Choose a car and track in Drive, then save your configuration." : rows.Count + " saved sessions", 12, false);
        // IndexOf with an empty search string returns 0, so clearing the box shows every row
        // again.
        search.TextChanged += delegate
        {
            object selected = table.SelectedItem;
            List<Dictionary<string,object>> matches = rows.Where(x => (S(x,"name","") + " " + S(x,"car_label","") + " " + S(x,"track_label","")).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            table.ItemsSource = matches;
            // The earlier selection is kept if it is still in the filtered list. If not, the first
            // match is selected, or null when nothing matches.
            table.SelectedItem = matches.Contains(selected as Dictionary<string,object>) ? selected : matches.FirstOrDefault();
        };
        // This is called by the selection handler and redraws the right-hand column from scratch
        // for the row that is currently selected.
        Action show = delegate
        {
            right.Children.Clear();
            Dictionary<string,object> row = table.SelectedItem as Dictionary<string,object>;
            if (row == null) { LibraryText(right, "Select a saved session.", 13, false); return; }
            StackPanel detail = Card(right, S(row, "name", ""));
            Dictionary<string,object> p = Obj(Val(row, "pick", null));
            LibraryText(detail, S(row, "car_label", ""), 20, true);
            LibraryText(detail, S(row, "track_label", ""), 17, true);
            LibraryText(detail, S(p, "game_mode", "").Replace('_', ' ') + " · " + S(p, "weather", "").Replace('_', ' ') + " · " + S(p, "grip", "") + " grip", 13, false);
            // The "00" format pads each part to two digits, so hour 7 and minute 5 display as
            // 07:05.
            LibraryText(detail, "Time: " + N(p, "tod_hour", 0).ToString("00") + ":" + N(p, "tod_minute", 0).ToString("00") + " · " + S(p, "time_mult", "") + "× · " + (B(p, "no_time_limit") ? "Extended practice" : S(p, "duration_min", "") + " minutes"), 13, false);
            LibraryText(detail, "Race: " + S(p, "race_laps", "") + " laps / " + S(p, "race_minutes", "") + " minutes · " + S(p, "num_opponents", "") + " opponents", 12, false);
            Dictionary<string,object> assists = Obj(Val(row, "assists", null));
            LibraryText(detail, assists.Count == 0 ? "Assists: not included" : "Assists: saved · stability " + S(assists, "stability_control", "") + "% · damage " + S(assists, "damage_pct", "") + "%", 13, false);
            Dictionary<string,object> camera = Obj(Val(row, "camera", null));
            string[] behaviours = { "Drift", "Basic", "EdenCam", "KirbyCam" };
            int behaviour = (int)N(camera, "Behavior", 0);
            // The behaviour index is clamped to 0–3 before it is used as the fallback name: 5
            // becomes 3 (KirbyCam) and -1 becomes 0 (Drift).
            LibraryText(detail, camera.Count == 0 ? "Camera: not included" : "Camera: " + S(row, "camera_name", behaviours[Math.Max(0, Math.Min(3, behaviour))]) + " · " + (B(camera, "Enabled") ? "enabled" : "disabled") + " · distance " + S(camera, "Distance", "") + " m · height " + S(camera, "Height", "") + " m", 13, false);
            Dictionary<string,object> gearing = Obj(Val(row, "gearing", null));
            LibraryText(detail, gearing.Count == 0 ? "Final drive: not included" : "Final drive: " + (B(gearing, "enabled") ? S(gearing, "ratio", "") : "original"), 13, false);
            foreach (object item in Arr(row, "notes")) LibraryText(detail, Convert.ToString(item), 12, false);
            WrapPanel operations = Bar(detail);
            operations.Children.Add(Btn("Load session", async delegate
            {
                Dictionary<string,object> loaded = await Call("drive/presets/load", D("id", S(row, "id", "")));
                if (mine != generation) return;
                // Keys from the loaded pick overwrite the same keys in pick. Keys that the preset
                // does not contain keep their current values.
                foreach (KeyValuePair<string,object> value in Obj(Val(loaded, "pick", null))) pick[value.Key] = value.Value;
                // Both drafts are emptied, so Drive does not reapply assist or gearing edits made
                // before the load.
                driveAssistDraft.Clear();
                driveGearingDraft.Clear();
                await Navigate("Drive");
                status.Text = "Loaded ‘" + S(loaded, "name", "") + "’. Press Drive when ready." + Notes(loaded);
            }, true));
            operations.Children.Add(Btn("Delete", async delegate
            {
                if (MessageBox.Show(this, "Delete ‘" + S(row, "name", "") + "’?", "Delete session", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Deletion goes through the edit endpoint with a delete flag and runs only after
                // the user confirms.
                await Call("drive/presets/edit", D("id", S(row, "id", ""), "delete", true));
                if (mine != generation) return;
                await Navigate("Session presets");
            }, false));

            TextBox rename = Input("Rename session", S(row, "name", ""), false);
            Field(detail, "Rename", rename, 330);
            detail.Children.Add(Btn("Rename session", async delegate
            {
                // rename.Text is sent untrimmed and there is no duplicate-name check, unlike the
                // save path.
                await Call("drive/presets/edit", D("id", S(row, "id", ""), "name", rename.Text));
                if (mine != generation) return;
                await Navigate("Session presets");
            }, false));
            LibraryText(detail, "Close EVO before loading. Garage checks the saved car and layout, applies included settings and keeps a backup. Missing content blocks loading.", 12, false);
        };
        table.SelectionChanged += delegate { show(); };
        // Setting the first row as selected raises SelectionChanged, which calls show for the
        // initial detail card.
        table.SelectedItem = rows.FirstOrDefault();
        // With no rows the selection stays null and no change event fires, so show is called
        // directly to display the placeholder.
        if (rows.Count == 0) show();
    }
}
