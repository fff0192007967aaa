/*
 * Builds the session-presets page of the Garage window from the "drive/presets" response: a save
 * card, a searchable table of saved presets and a detail pane for the selected one. The buttons
 * save, load, rename or delete presets through further Call requests. Each async path compares the
 * captured generation number with the current field after awaiting, so a response that arrives
 * after the user has moved on is dropped. Saving sends copies of pick, driveAssistDraft and
 * driveGearingDraft. Loading merges the returned pick back into pick and empties both drafts
 * before navigating to Drive.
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
    /// <summary>
    /// Serves as the Back button's target, so it returns the navigation task instead of handling
    /// it.
    /// </summary>
    async Task Drive()
    {
        await Navigate("Drive");
    }

    /// <summary>
    /// mine is the generation value for this page build; every await below is followed by a check
    /// of it against generation.
    /// </summary>
    async Task PresetLibrary(int mine)
    {
        var response = await Call("drive/presets", null);

        // If generation changed while the list request was pending, the page is abandoned before
        // anything is added to page.
        if (mine != generation)
        {
            return;
        }

        var rows = Rows(response, "items");

        WrapPanel back = Bar(page);
        back.Children.Add(Btn("Back to Drive", delegate { return Drive(); }, false));

        LibraryText(page, "Session presets", 26, true);
        LibraryText(page,
            "Save a single-player combination of car, track layout, conditions, assists, camera and final drive. "
            + "Loading restores the settings without starting EVO.", 13, false);

        var save = Card(page, "Save your current Drive selection");
        var buttons = Bar(save);
        TextBox name = Input("Session preset name", "", false);
        Field(buttons, "Preset name", name, 330);
        TextBlock hint = LibraryText(save,
            "Includes your current Drive controls, assist changes and final-drive slider. "
            + "Apply any camera changes in Settings first; the saved camera values are captured here.", 12, false);
        buttons.Children.Add(Btn("Save current session", async delegate
        {
            Keyboard.ClearFocus();
            string title = name.Text.Trim();
            Dictionary<string, object> existing = null;
            // Matching is case-insensitive against rows as fetched when the page was built, so
            // "Track Day" and "track day" count as the same preset and lead to the replace prompt.
            foreach (var row in rows)
            {
                if (string.Equals(S(row, "name", ""), title, StringComparison.OrdinalIgnoreCase))
                {
                    existing = row;
                    break;
                }
            }
            if (existing != null && MessageBox.Show(this, "Replace the saved session ‘" + title + "’?",
                "Replace session", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The new Dictionary copies are shallow, taken at click time; replace is true only
            // when a same-named row was found and the user answered Yes.
            Dictionary<string, object> r = await Call("drive/presets/save", D(
                "name", title,
                "pick", new Dictionary<string, object>(pick),
                "assists", new Dictionary<string, object>(driveAssistDraft),
                "gearing", new Dictionary<string, object>(driveGearingDraft),
                "replace", existing != null));
            if (mine != generation)
                return;
            // Navigating to this page again reloads the list so the new preset appears, and the
            // status line is then set with any notes from the save response.
            await Navigate("Session presets");
            status.Text = "Session saved" + Notes(r);
        }, true));
        // A pick without a via key defaults to "sp", so the original hint is kept; the save button
        // itself stays enabled either way.
        if (S(pick, "via", "sp") != "sp")
            hint.Text = "Switch to Single player in Drive before saving a session preset.";

        var panels = new StackPanel();
        var right = new StackPanel();
        page.Children.Add(Split(panels, right, 390));

        TextBox search = Input("Search saved sessions", "", false);
        panels.Children.Add(search);
        DataGrid table = Table(panels, rows, "name", "car_label");
        // Headers are set by index, so they follow the order of the keys passed to Table: name
        // first, then car_label.
        table.Columns[0].Header = "Session";
        table.Columns[1].Header = "Car";
        LibraryText(panels, rows.Count == 0 ? "No saved sessions yet. Configure Drive and save your first preset."
            : (rows.Count + " saved sessions"), 12, false);
        search.TextChanged += delegate { ApplySearch(); };

        // Rebuilds the detail pane from scratch on every call, clearing it first so cards from
        // earlier selections do not pile up.
        Action show = delegate
        {
            right.Children.Clear();
            var row = table.SelectedItem as Dictionary<string, object>;
            if (row == null)
            {
                LibraryText(right, "Select a saved session.", 13, false);
                return;
            }
            StackPanel card = Card(right, S(row, "name", ""));
            var option = Obj(Val(row, "pick", null));
            LibraryText(card, S(row, "car_label", ""), 20, true);
            LibraryText(card, S(row, "track_label", ""), 17, true);
            LibraryText(card, S(option, "game_mode", "").Replace('_', ' ') + " · " +
                S(option, "weather", "").Replace('_', ' ') + " · " + S(option, "grip", "") + " grip", 13, false);
            // Hour and minute are zero-padded, so tod_hour 7 and tod_minute 5 show as "07:05".
            LibraryText(card, "Time: " + N(option, "tod_hour", 0).ToString("00") + ":" +
                N(option, "tod_minute", 0).ToString("00") + " · " + S(option, "time_mult", "") + "× · " +
                (B(option, "no_time_limit") ? "Extended practice" : (S(option, "duration_min", "") + " minutes")), 13, false);
            LibraryText(card, "Race: " + S(option, "race_laps", "") + " laps / " + S(option, "race_minutes", "") +
                " minutes · " + S(option, "num_opponents", "") + " opponents", 12, false);

            var assists = Obj(Val(row, "assists", null));
            LibraryText(card, assists.Count == 0 ? "Assists: not included" :
                ("Assists: saved · stability " + S(assists, "stability_control", "") + "% · damage " +
                    S(assists, "damage_pct", "") + "%"), 13, false);
            var camera = Obj(Val(row, "camera", null));
            var cameraNames = new string[] { "Drift", "Basic", "EdenCam", "KirbyCam" };
            // Behavior is clamped to 0..3 before indexing cameraNames, so 5 shows "KirbyCam" and
            // -1 shows "Drift"; a camera_name on the row takes precedence.
            int cameraBehavior = (int)N(camera, "Behavior", 0);
            LibraryText(card, camera.Count == 0 ? "Camera: not included" :
                "Camera: " + S(row, "camera_name", cameraNames[Math.Max(0, Math.Min(3, cameraBehavior))]) +
                " · " + (B(camera, "Enabled") ? "enabled" : "disabled") + " · distance " + S(camera, "Distance", "") +
                " m · height " + S(camera, "Height", "") + " m", 13, false);
            var gearing = Obj(Val(row, "gearing", null));
            LibraryText(card, gearing.Count == 0 ? "Final drive: not included" :
                "Final drive: " + (B(gearing, "enabled") ? S(gearing, "ratio", "") : "original"), 13, false);
            foreach (object note in Arr(row, "notes"))
                LibraryText(card, Convert.ToString(note), 12, false);
            WrapPanel buttonsToUse = Bar(card);
            buttonsToUse.Children.Add(Btn("Load session", async delegate
            {
                Dictionary<string, object> p = await Call("drive/presets/load", D("id", S(row, "id", "")));
                if (mine != generation)
                    return;
                // Only keys present in the loaded pick are overwritten; keys missing from the
                // response keep their current values in pick.
                foreach (var kv in Obj(Val(p, "pick", null)))
                    pick[kv.Key] = kv.Value;
                // Emptying the drafts means Drive opens with no pending assist or gearing edits
                // left over from before the load.
                driveAssistDraft.Clear();
                driveGearingDraft.Clear();
                await Navigate("Drive");
                status.Text = "Loaded ‘" + S(p, "name", "") + "’. Press Drive when ready." + Notes(p);
            }, true));
            buttonsToUse.Children.Add(Btn("Delete", async delegate
            {
                if (MessageBox.Show(this, "Delete ‘" + S(row, "name", "") + "’?", "Delete session",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                await Call("drive/presets/edit", D("id", S(row, "id", ""), "delete", true));
                // Delete and rename only reload this page if it is still the current one.
                if (mine == generation)
                    await Navigate("Session presets");
            }, false));
            TextBox rename = Input("Rename session", S(row, "name", ""), false);
            Field(card, "Rename", rename, 330);
            card.Children.Add(Btn("Rename session", async delegate
            {
                await Call("drive/presets/edit", D("id", S(row, "id", ""), "name", rename.Text));
                if (mine == generation)
                    await Navigate("Session presets");
            }, false));
            LibraryText(card,
                "Close EVO before loading. Garage checks the saved car and layout, applies included "
                + "settings and keeps a backup. Missing content blocks loading.", 12, false);
        };
        table.SelectionChanged += delegate { show(); };
        // Selecting the first row raises SelectionChanged, which draws its details; with no rows
        // FirstOrDefault is null, the selection does not change, so show is called directly to
        // display the prompt.
        table.SelectedItem = rows.FirstOrDefault();
        if (rows.Count == 0)
            show();
    }
}
