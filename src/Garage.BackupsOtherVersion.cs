/*
 * Builds the backup and restore page from one "backups" response, discarding the result if
 * `generation` changed while the call was pending. A category checklist feeds the "Create backup"
 * call, which reloads this whole page on success. Saved backups appear in a searchable table.
 * Filtering and row selection share the `request` counter and the class-level `generation` value,
 * so a late "backup-detail" response for an outdated selection or search is dropped.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static EVO.GarageShared;

public partial class Garage {
    async Task Backups() {
        // Snapshot of `generation` taken before awaiting, so the page is built only if nothing
        // changed it in the meantime.
        int mine = generation;
        var response = await Call("backups");
        if (mine != generation) return;
        PageTitle("Backup & restore", null);
        LibraryText(page, "Keep named snapshots of your settings and libraries. Preview individual files, restore selected categories or return to the automatic safety backup.", 13, false);
        foreach (object warning in Arr(response, "warnings")) LibraryText(page, Convert.ToString(warning), 12, false);
        WrapPanel actions = Bar(page);
        actions.Children.Add(Btn("Refresh", Backups));
        actions.Children.Add(Btn("Open backup folder", async delegate { if (!api.Call("shell", S("{\"action\":\"backupFolder\"}")).Get("ok")) status.Text = "EVO could not open the record folder."; }));
        actions.Children.Add(Btn("Import backup ZIP", BackupImport));

        var categories = Rows(response, "categories");
        Expander wizard = Section(page, "Create a backup"); StackPanel wizardBody = (StackPanel)wizard.Content;
        // The default name embeds the current local time, for example "Garage backup · 2024-03-05
        // 14:07" style.
        var name = Input("Backup name", "Garage backup · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), false); Field(wizardBody, "Name", name, 430);
        WrapPanel categoryGrid = Bar(wizardBody); var checks = new Dictionary<string, CheckBox>();
        foreach (var category in categories) {
            string id = S(category, "id", ""); StackPanel card = new StackPanel { Width = 365, Margin = new Thickness(0, 0, 18, 12) };
            // A category with a count of 0 starts unchecked and disabled, so "Select all" below
            // leaves it alone.
            var box = Check(S(category, "label", ""), N(category, "count", 0) > 0); box.IsEnabled = N(category, "count", 0) > 0; checks[id] = box;
            card.Children.Add(box); LibraryText(card, S(category, "description", ""), 12, false);
            LibraryText(card, S(category, "count", "") + " files · " + BackupSize(N(category, "bytes", 0)), 12, false).Foreground = Brush("Dim"); categoryGrid.Children.Add(card);
        }
        WrapPanel wizardAction = Bar(wizardBody); wizardAction.Children.Add(Btn("Create backup", async delegate {
            // Collects the dictionary keys (category ids) of ticked boxes. An empty list stops
            // here with a message and never reaches the backend.
            var selected = checks.Where(item => item.Value.IsChecked == true).Select(item => item.Key).ToList();
            if (!selected.Any()) { status.Text = "Choose at least one category."; return; }
            status.Text = "EVO is closing and creating a backup…";
            var result = await Call("backup-create", J(new { name = name.Text, categories = selected }));
            // Success is tested as the string "true". Any other value shows the returned error or
            // a fallback, and only success rebuilds the page.
            if (S(result, "ok", "") != "true") status.Text = S(result, "error", "The backup was not created.");
            else { status.Text = "Backup created with " + S(result, "files", "0") + " files."; await Backups(); }
        }, true));
        wizardAction.Children.Add(Btn("Select all", async delegate { foreach (var item in checks.Values.Where(box => box.IsEnabled)) item.IsChecked = true; }));
        wizardAction.Children.Add(Btn("Clear selection", async delegate { foreach (var item in checks.Values) item.IsChecked = false; }));
        LibraryText(wizardBody, "Save changes in their respective pages first. Close EVO before creating or restoring a backup. Stop hosted servers and the challenge hub before restoring, or before backing up their data.", 12, false);
        LibraryText(wizardBody, "Includes supported configuration and library files. Installed mod packages, modified car physics, executables, replays and caches are excluded. ZIP exports can contain saved passwords and private hub keys.", 12, false).Foreground = Brush("Dim");

        // Adds display fields to each row. `created` is read as Unix seconds, so 86400 becomes
        // 1970-01-02 00:00 UTC, then local time.
        var rows = Rows(response, "items"); foreach (var item in rows) { item["when"] = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(N(item,"created",0)).ToLocalTime().ToString("yyyy-MM-dd HH:mm"); item["size"] = BackupSize(N(item,"bytes",0)); }
        LibraryText(page, "Saved backups", 20, true); var search = Input("Search backups", "", false); page.Children.Add(search);
        StackPanel left = new StackPanel(), right = new StackPanel(); page.Children.Add(Split(left, right, 470)); var list = Table(left, rows, new[] { "name", "when", "kind" });
        list.Columns[0].Header = "Backup"; list.Columns[0].Width = new DataGridLength(2, DataGridLengthUnitType.Star); list.Columns[1].Header = "Created"; list.Columns[2].Header = "Type";
        LibraryText(left, rows.Count == 0 ? "No backups yet. Choose categories above and create your first snapshot." : rows.Count + " backups", 12, false);
        // Declared before assignment so the `TextChanged` handler can capture it; the handler only
        // runs after `show` is set below.
        System.Action show = null;
        // Bumping `generation` makes any pending detail response fail its `at == generation`
        // check. The detail is then cleared until a new selection arrives.
        search.TextChanged += delegate { generation += 1; show(); Detail(null); };
        int request = 0;
        show = delegate {
            // Overwrites the `request` counter shared with the selection handler, so a fetch
            // started before this filter no longer matches `sent`.
            request = generation;
            // Matches name and kind without regard to case; an empty search matches every row.
            var visible = rows.Where(x => (S(x, "name", "") + " " + S(x, "kind", "")).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            list.ItemsSource = visible;
            // After rebinding `ItemsSource`, the three columns are rebuilt inside
            // `BeginInit`/`EndInit`, replacing the headers set earlier.
            list.BeginInit(); list.Columns.Clear();
            Property(list.Columns, "name", "Backup", 2);
            Property(list.Columns, "when", "Created");
            Property(list.Columns, "kind", "Type");
            list.EndInit();
            if (request == generation && visible.Count == 0) Detail(null);
        };
        // The detail is applied only if neither another selection nor a generation change has come
        // since the request was sent.
        list.SelectionChanged += async delegate { var row = (Dictionary<string, object>)list.SelectedItem; int sent = ++request, at = generation; if (row == null) { Detail(null); return; } var detail = await Call("backup-detail", J(new { id = S(row, "id", "") })); if (sent == request && at == generation) Detail(detail); };
        // Prefers the row whose id equals `selectedBackup`, falling back to the first row. Setting
        // it raises `SelectionChanged`, which loads that row's detail.
        list.SelectedItem = rows.FirstOrDefault(x => S(x, "id", "") == selectedBackup) ?? rows.FirstOrDefault();
        // With no rows no selection event fires, so `show` runs once to apply the empty filter and
        // clear the detail.
        if (rows.Count == 0) show();
    }
    }
