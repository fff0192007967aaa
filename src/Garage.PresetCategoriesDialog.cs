/*
 * Shows a dialog for one saved settings preset, where the user ticks categories and then applies,
 * re-saves, saves as new, uploads or deletes the preset through backend calls. Every category in
 * SettingsSnapshot.Categories gets a checkbox that starts ticked. The local Chosen function reads
 * those ticks for every action and for enabling the Apply button. Most actions then set
 * selectedSettingsPreset and navigate back to "Settings presets" so the list redraws. Any
 * exception is shown in the status text instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage
{
    async Task ApplyPresetCategories(Dictionary<string, object> row)
    {
        // A missing id gives an empty string, and a missing name gives "Settings preset".
        string id = S(row, "id", ""), name = S(row, "name", "Settings preset");
        TextBox nameBox = new() { Text = name, CaretIndex = name.Length };
        // The same set both builds the checkboxes and checks the chosen categories, both in the
        // Apply gate and again in ApplySelected.
        HashSet<string> available = SettingsSnapshot.Categories;
        Dictionary<string, CheckBox> checks = [];
        StackPanel list = new() { Margin = new Thickness(12) };
        // Sorted keys keep the checkbox order stable, and the dictionary maps each checkbox back
        // to its category name.
        foreach (string category in SettingsSnapshot.SortedKeys(available))
        {
            CheckBox check = new() { Content = category, IsChecked = true, Margin = new Thickness(0, 3, 0, 3) };
            checks[category] = check;
            list.Children.Add(check);
        }
        // Chosen is worked out again on every call, so it always matches the current ticks; a null
        // (indeterminate) IsChecked counts as unticked.
        string[] Chosen() => [.. checks.Where(c => c.Value.IsChecked == true).Select(c => c.Key)];
        var outer = new Border { Background = (System.Windows.Media.Brush)Resources["Dark"], BorderBrush = (System.Windows.Media.Brush)Resources["Border"], BorderThickness = new Thickness(1), Width = 460, Padding = new Thickness(18), Child = new StackPanel { Children =
        {
            new TextBlock { Text = "Apply or manage settings", FontSize = 17, FontWeight = FontWeights.Bold }, new TextBlock { Text = "Selected categories are applied to current Settings. Other categories remain untouched.", Foreground = (System.Windows.Media.Brush)Resources["SubText"], Margin = new Thickness(0, 4, 0, 10) }, new Border { BorderBrush = (System.Windows.Media.Brush)Resources["Border"], BorderThickness = new Thickness(1), Background = (System.Windows.Media.Brush)Resources["Card"], MaxHeight = 320, Child = new ScrollViewer { Content = list } }, nameBox
        } } };
        var apply = Btn("Apply selected", accent: true);
        apply.Background = (System.Windows.Media.Brush)Resources["Accent"];
        apply.Foreground = System.Windows.Media.Brushes.White;
        // Apply is enabled only when at least one box is ticked and every ticked category is in
        // available; unticking all boxes gives length 0, which disables it.
        Action enabled = () => apply.IsEnabled = Chosen().Length > 0 && Chosen().All(available.Contains);
        foreach (var check in checks.Values) { check.Checked += (s, e) => enabled(); check.Unchecked += (s, e) => enabled(); }
        // Runs once so the button starts in the right state before any box is toggled.
        enabled();
        // The InvalidOperationException thrown by ApplySelected also ends up here and is shown as
        // status text.
        apply.Click += async (_, _) => { try { await ApplySelected(); } catch (Exception e) { status.Text = "Could not apply preset: " + e.Message; } };
        var update = Btn("Update from current");
        // Drafts are flushed first so the save picks up unsaved edits; the preset is saved under
        // its existing id with the name as edited in the box.
        update.Click += async (_, _) => { try { await FlushSettingsDrafts(); await Call("settings/presets/save", D("id", id, "name", nameBox.Text, "categories", Chosen())); selectedSettingsPreset = id; await Navigate("Settings presets"); status.Text = "Selected preset categories saved"; } catch (Exception e) { status.Text = "Could not update preset: " + e.Message; } };
        var saveNew = Btn("Save as new");
        // No id is sent, so the new id is read from the response, or left empty if the response
        // has none.
        saveNew.Click += async (_, _) => { try { await FlushSettingsDrafts(); var saved = await Call("settings/presets/save", D("name", nameBox.Text, "categories", Chosen())); selectedSettingsPreset = S(saved, "id", ""); await Navigate("Settings presets"); status.Text = "New settings preset saved"; } catch (Exception e) { status.Text = "Could not save preset: " + e.Message; } };
        var uploadPreset = Btn("Upload to account");
        // Unlike the save actions, this sends the id and categories without flushing drafts or
        // navigating.
        uploadPreset.Click += async (_, _) => { try { await Call("account/presets/upload", D("id", id, "categories", Chosen())); status.Text = "Selected categories uploaded to your private cloud presets"; } catch (Exception e) { status.Text = "Could not upload preset: " + e.Message; } };
        var delete = Btn("Delete");
        delete.Click += async (_, _) => { try {
                // The prompt uses the row's original name, not the edited text; the selection is
                // cleared only after the delete call succeeds.
                if (MessageBox.Show(this, "Delete the saved preset ‘" + S(row, "name", "") + "’? Current settings will stay as they are.", "Delete preset", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) { await Call("settings/presets/delete", D("id", id)); selectedSettingsPreset = ""; await Navigate("Settings presets"); }
                } catch (Exception e) { status.Text = "Could not delete preset: " + e.Message; } };
        Dockable(outer.Child, T("Selected categories only", 11, (System.Windows.Media.Brush)Resources["SubText"], new Thickness(0, 8, 0, 6)), Row(apply, update, saveNew, uploadPreset, delete), FloatRight());
        // The name box gets focus with all its text selected, so typing replaces the name at once.
        Host(outer, 480); nameBox.Focus(); nameBox.SelectAll();

        async Task ApplySelected()
        {
            // Checks the same rule as the Apply gate again, in case the click arrives while that
            // rule fails.
            string[] selected = Chosen(); if (selected.Length == 0 || selected.Any(c => !available.Contains(c))) throw new InvalidOperationException("Choose categories already saved in this preset, or update it first.");
            // result is assigned inside the lambda passed to BackupOperation and read after it
            // returns.
            await FlushSettingsDrafts(); Dictionary<string, object> result = null; await BackupOperation(async () => { status.Text = "Applying selected settings…"; result = await Call("settings/presets/apply", D("id", id, "categories", selected)); });
            // Config is read again so the colour scheme follows any ui_theme value the apply may
            // have changed.
            var config = await Call("config", null);
            ApplyColourScheme(S(Obj(Val(config, "values", null)), "ui_theme", "")); driveData = null; selectedSettingsPreset = id; await Navigate("Settings presets");
            // N falls back to 0 when result has no "changed" value.
            status.Text = "Applied selected categories · " + N(result, "changed", 0d) + " changes · recovery copy saved";
        }
    }

    /// <summary>
    /// Clears the selection and redraws the presets page without it.
    /// </summary>
    async Task ClearPresetSelection()
    {
        selectedSettingsPreset = "";
        await Navigate("Settings presets");
    }

    /// <summary>
    /// Only navigates to "Game settings"; no values are reset here.
    /// </summary>
    async Task ResetSettings() => await Navigate("Game settings");
}
