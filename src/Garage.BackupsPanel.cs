/*
 * Builds the Backup & Restore page of the Garage window from one "backups" reply. It shows a card
 * for creating a named backup from ticked categories, a searchable list of archives, and a detail
 * panel for the selected archive. From that panel the user can export, delete, preview and
 * restore. The generation counter drops work whose page was replaced while a call was pending. The
 * local request counter discards preview replies that arrive after the selection or the ticked
 * boxes have changed. Restoring first needs a preview, which stores a plan; applying sends that
 * plan's plan_id back to the same "backups/plan" endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web.Script.Serialization;
using Microsoft.Win32;

public partial class Garage : Window {
    /// <summary>
    /// Locks the nav buttons, the page and the presets and account buttons while the operation
    /// runs, and sets backupBusy for that span. The finally block clears the flag even when the
    /// operation throws. Controls are re-enabled only if the window is not closing.
    /// </summary>
    async Task backup(Func<Task> operation) {
        backupBusy = true;
        foreach (Button b in nav.Children) b.IsEnabled = false;
        page.IsEnabled = false; presetsButton.IsEnabled = false; accountButton.IsEnabled = false;
        try { await operation(); }
        finally {
            backupBusy = false;
            if (!closing) {
                page.IsEnabled = true; presetsButton.IsEnabled = true; accountButton.IsEnabled = true;
                foreach (Button b in nav.Children) b.IsEnabled = true;
            }
        }
    }
    async Task Backups(StackPanel host) {
        // The generation is captured before the await. If it differs once Call returns, another
        // page has been built, so nothing is added to host.
        int mine = generation;
        // This counter is shared by every closure that show creates. Each change of selection or
        // of a restore box raises it, so a preview reply that started earlier is recognised as
        // stale.
        int request = 0;
        Dictionary<string, object> data = await Call("backups");
        if (mine != generation) return;
        List<Dictionary<string, object>> categories = Objects(data, "categories");
        StackPanel root = Card(host, "Restore previous backup");
        LibraryText(root, "Create a named backup, export a backup as a ZIP, or choose a backup to preview and restore.", 13, false);
        TextBox name = Field(root, "Backup name", "My backup");
        var checks = new Dictionary<string, CheckBox>();
        StackPanel options = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        root.Children.Add(options);
        foreach (Dictionary<string, object> category in categories) {
            // The second argument to Check is false for categories whose kind ends in ".json" and
            // true for all others.
            CheckBox check = Check(S(category, "label"), !S(category, "kind").EndsWith(".json", StringComparison.Ordinal));
            // The create boxes are keyed by kind, whereas the restore boxes further down are keyed
            // by category id. If two categories share a kind, only the later box is kept in the
            // dictionary, but both still appear in the panel.
            checks[S(category, "kind")] = check;
            options.Children.Add(check);
        }
        WrapPanel bar = Bar(root);
        bar.Children.Add(Btn("Open folder", delegate { OpenPath(S(data, "folder")); return Task.FromResult(0); }));
        bar.Children.Add(Btn("Create backup", async delegate {
            // The ticked kinds are read before the backup wrapper disables the controls, so this
            // snapshot is what gets sent.
            string[] selected = checks.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToArray();
            await backup(async delegate {
                status.Text = "Creating backup…";
                Dictionary<string, object> created = await Call("backups/create", D("name", name.Text, "categories", selected));
                // Storing the new id lets the rebuilt page select the new archive when it sets its
                // initial selection.
                selectedBackup = S(created, "id");
                await Navigate("Backup & Restore");
                status.Text = "Backup created";
            });
        }));
        WrapPanel picks = Bar(root);
        picks.Children.Add(Btn("Select all", delegate {
            // Only enabled boxes get ticked, while Select none clears every box, including
            // disabled ones.
            foreach (CheckBox box in checks.Values) if (box.IsEnabled) box.IsChecked = true;
            return Task.FromResult(0);
        }));
        picks.Children.Add(Btn("Select none", delegate {
            foreach (CheckBox box in checks.Values) box.IsChecked = false;
            return Task.FromResult(0);
        }));
        StackPanel listCard = Card(host, "Backups");
        TextBox search = Field(listCard, "Search backups…", "");
        DataGrid list = Grid("Backup", "Created", "Files", "Size");
        listCard.Children.Add(list);
        // Each row is a copy, so adding the "categories" summary used by search leaves the reply's
        // dictionaries unchanged.
        List<Dictionary<string, object>> rows = Objects(data, "backups").Select(delegate(Dictionary<string, object> x) {
            Dictionary<string, object> v = new Dictionary<string, object>(x);
            v["categories"] = CategorySummary(x);
            return v;
        }).ToList();
        search.TextChanged += delegate {
            object keep = list.SelectedItem;
            // This is a case-insensitive substring match over name, kind and category summary;
            // empty text matches every row.
            var visible = rows.Where(x => (S(x,"name")+" "+S(x,"kind")+" "+S(x,"categories")).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            list.ItemsSource = visible;
            // The old selection is kept while it is still visible; otherwise the first visible row
            // is selected, or null when nothing matches. Setting SelectedItem triggers
            // SelectionChanged, which rebuilds the right panel.
            list.SelectedItem = visible.Contains(keep as Dictionary<string, object>) ? keep : visible.FirstOrDefault();
        };
        StackPanel right = new StackPanel();
        host.Children.Add(right);
        var show = new Action(() => {
            // Raising request first makes any preview still awaiting its reply for the previous
            // selection drop that reply.
            request++;
            right.Children.Clear();
            Dictionary<string, object> row = list.SelectedItem as Dictionary<string, object>;
            if (row == null) { LibraryText(right, "Select a backup to preview or export.", 13, false); return; }
            // Recording the id means a page rebuild after delete or restore re-selects this
            // archive if it still exists.
            selectedBackup = S(row, "id");
            StackPanel section = Card(right, S(row, "name"));
            LibraryText(section, S(row, "when") + " · " + S(row, "files") + " files · " + S(row, "size"), 12, false);
            WrapPanel actions = Bar(section);
            actions.Children.Add(Btn("Export ZIP", async delegate {
                string path = OpenFile("EVO Garage backup ZIP|*.zip", true);
                if (path == null) return;
                await Act("backups/export", D("id", S(row, "id"), "path", path), "Backup exported", false);
            }));
            actions.Children.Add(Btn("Delete backup", async delegate {
                if (MessageBox.Show(this, "Delete ‘" + S(row, "name") + "’? This removes only this archive.", "Delete backup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                await Act("backups/delete", D("id", S(row, "id")), "Backup deleted", false);
                // The page is rebuilt only if no other page was built while the delete was
                // pending.
                if (mine == generation) await Navigate("Backup & Restore");
            }));
            // Archives with an error keep Export and Delete but get no restore controls.
            if (S(row, "error") != "") { LibraryText(section, "This archive cannot be restored: " + S(row, "error"), 13, false); return; }
            LibraryText(section, "Choose categories to restore", 15, true);
            var restoreChecks = new Dictionary<string, CheckBox>();
            foreach (object groupObject in Arr(row, "group_ids")) {
                string id = Convert.ToString(groupObject);
                // Each group id is matched to a category by id; First throws if the reply lists an
                // id that no category has.
                Dictionary<string, object> category = categories.First(x => S(x, "id") == id);
                CheckBox check = Check(S(category, "label"), true);
                restoreChecks[id] = check;
                section.Children.Add(check);
            }
            TextBlock summary = LibraryText(section, "Preview the selected categories to review file changes.", 12, false);
            StackPanel previewArea = new StackPanel();
            section.Children.Add(previewArea);
            // plan stays null until a preview reply is accepted. The checkbox handler resets it to
            // null, and the restore button refuses to run without it.
            Dictionary<string, object> plan = null;
            Button restore = null;
            Func<object[]> selectedGroups = () => restoreChecks.Where(x => x.Value.IsChecked == true).Select(x => (object)x.Key).ToArray();
            WrapPanel restoreActions = Bar(section);
            restoreActions.Children.Add(Btn("Preview restore", async delegate {
                string[] selected = selectedGroups().Cast<string>().ToArray();
                previewArea.Children.Clear();
                // A box click or another selection while the call is pending bumps request, so that
                // stale reply is dropped and neither stored as the plan nor shown.
                int asked = request;
                Dictionary<string, object> reply = await Call("backups/plan", D("id", S(row, "id"), "groups", selected));
                if (asked != request) return;
                plan = reply;
                // This second clear is needed because two preview clicks with no selection change
                // in between share the same request value. Both replies pass the check, so each
                // must replace the area rather than append to it.
                previewArea.Children.Clear();
                Dictionary<string, object> totals = D(plan, "totals");
                summary.Text = Num(totals, "changes") + " changes · " + Num(totals, "create") + " new · " + Num(totals, "replace") + " replace · " + Num(totals, "remove") + " remove";
                List<Dictionary<string, object>> changed = Objects(plan, "items").Where(x => S(x, "action") != "Unchanged").ToList();
                // When every item is Unchanged, the plan is still stored but restore stays
                // disabled.
                if (changed.Count == 0) {
                    restore.IsEnabled = false;
                    previewArea.Children.Add(new Badge("SUCCESS", "Every selected file already has the same contents."));
                    return;
                }
                var filter = new TextBox { Width = 340 };
                Border filterChrome = new Border { Style = Resources["Box"] as Style, Height = 40, HorizontalAlignment = HorizontalAlignment.Left, Child = filter };
                previewArea.Children.Add(filterChrome);
                LibraryText(previewArea, Num(totals, "changes") + " changes to this computer", 13, true);
                DataGrid table = Grid("Action", "Category", "File");
                previewArea.Children.Add(table);
                filter.TextChanged += delegate {
                    string q = filter.Text;
                    // Unlike the backup search, this filter is case-sensitive. Empty text matches
                    // every changed item, and the first match is selected.
                    List<Dictionary<string, object>> matches = changed.Where(x => S(x,"action").Contains(q) || S(x,"group").Contains(q) || S(x,"path").Contains(q)).ToList();
                    table.ItemsSource = matches;
                    if (matches.Count > 0) table.SelectedIndex = 0;
                };
                table.SelectionChanged += delegate {
                    Dictionary<string, object> item = table.SelectedItem as Dictionary<string, object>;
                    table.ToolTip = item == null ? null : S(item, "target");
                };
                table.ItemsSource = changed;
                table.SelectedIndex = 0;
                restore.IsEnabled = true;
                // The note is shown only when a ticked restore box's id is a key of
                // simpegCategories.
                if (restoreChecks.Any(x => x.Value.IsChecked == true && simpegCategories.ContainsKey(x.Key))) status.Text = "Simpeg paths are derived after restore because they may contain your Windows path.";
            }));
            restore = Btn("Restore selected categories", async delegate {
                string[] selected = selectedGroups().Cast<string>().ToArray();
                // A stale or missing preview is rejected here. Because clicking a box clears plan,
                // the ticked boxes always match the previewed ones.
                if (plan == null) { if (summary != null) summary.Text = "Preview the selected categories before restoring."; return; }
                List<Dictionary<string, object>> selectedItems = Objects(plan, "items");
                // The counts come from the whole plan and ignore Unchanged items. For example, a
                // plan with 3 Create, 1 Replace and 2 Unchanged items is announced as 4 file
                // changes.
                int creates = selectedItems.Count(x => S(x,"action") == "Create"), replaces = selectedItems.Count(x => S(x,"action") == "Replace"), removes = selectedItems.Count(x => S(x,"action") == "Remove");
                // The ids are narrowed to this archive's restore boxes. Then plan items of kind
                // custom or wrap in those groups are counted for the status text and the dialog.
                string[] need = selected.Where(restoreChecks.ContainsKey).ToArray();
                bool specific = selectedItems.Any(x => (S(x,"kind")=="custom" || S(x,"kind")=="wrap") && need.Contains(S(x,"group")));
                if (specific) status.Text = selectedItems.Count(x => (S(x,"kind")=="custom" || S(x,"kind")=="wrap") && need.Contains(S(x,"group"))) + " specific files were checked before restore.";
                var explanation = new StringBuilder();
                explanation.AppendLine("This restore will apply " + (creates + replaces + removes) + " file changes in " + selected.Length + " categories:");
                explanation.AppendLine();
                explanation.AppendLine(creates + " create");
                explanation.AppendLine(replaces + " replace");
                explanation.AppendLine(removes + " remove");
                if (specific) explanation.AppendLine("Specific archived files were checked before the restore.");
                explanation.AppendLine();
                explanation.Append("A safety backup will be created first. Existing files will be replaced only where the backup contains different contents.");
                // Cancel is the default button, so pressing Enter in the dialog does not apply the
                // restore.
                if (MessageBox.Show(this, explanation.ToString(), "Apply restore", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
                // Applying reuses the preview endpoint with apply set and the stored plan_id, so
                // the server applies the plan that was previewed.
                await Act("backups/plan", D("id", S(row, "id"), "plan_id", S(plan, "plan_id"), "apply", true), "Restore complete");
            }, true);
            // The button stays disabled until a preview finds at least one change.
            restore.IsEnabled = false;
            restoreActions.Children.Add(restore);
            // Ticking or unticking any restore box invalidates the pending preview and the stored
            // plan and disables restore until the user previews again.
            foreach (CheckBox check in restoreChecks.Values) check.Click += delegate { request++; plan = null; restore.IsEnabled = false; previewArea.Children.Clear(); summary.Text = "Selection changed. Preview again before restoring."; };
            LibraryText(section, "Restores merge the archived files into their supported folders. Extra files are kept. A safety backup may remove files that the preceding restore created.", 12, false);
        });
        list.SelectionChanged += delegate { show(); };
        list.ItemsSource = rows;
        // The remembered selectedBackup is preferred, then the first row. Setting a non-null item
        // fires SelectionChanged, which calls show.
        list.SelectedItem = rows.FirstOrDefault(x => S(x, "id") == selectedBackup) ?? rows.FirstOrDefault();
        // With no rows, no selection event fires, so show is called directly to render the
        // placeholder text.
        if (list.SelectedItem == null) show();
    }
}
