/*
 * Loads, filters, summarises and lists recorded driving sessions for the Garage window, and shows
 * a detail card for the selected session. RefreshHistory fetches the history, drops the response
 * if the generation has moved on or the data is unchanged, stores it in response and items, then
 * calls draw. Draw narrows items to visible using the filter controls, rebuilds the summary tiles
 * and status texts, and builds either the full journal or a best-lap table with one row per car,
 * track and layout. It then selects a row, and that selection feeds ShowDetail through show. The
 * bests flag set by ShowJournal and ShowBests only takes effect on the next draw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window {
    /// <summary>
    /// Only asks the backend to refresh and does not reload here, so the status text tells the user
    /// the journal updates by itself.
    /// </summary>
    private async Task RetryHistory() { await Call("history", D("refresh", true)); status.Text = "Result refresh requested. The journal updates automatically."; }

    private sealed partial class HistoryView {
        public async Task ExportHistory() {
            // A null path ends the export before any call is made.
            string path = owner.OpenFile("Session history CSV|*.csv", true); if (path == null) return;
            // Only the ids of the filtered, visible rows are sent, so the export matches what the
            // table shows; the count reported afterwards comes from the call's result, not from
            // visible.
            var result = await owner.Call("history/export", D("path", path, "ids", visible.Select(delegate(Dictionary<string, object> x) { return (object)S(x, "id", ""); }).ToArray()));
            owner.status.Text = S(result, "count", "") + " sessions exported";
        }

        /// <summary>
        /// The chained assignment sets all six combo boxes to their first entry and clears the
        /// search; it does not call draw itself.
        /// </summary>
        public Task ClearFilters() { search.Text = ""; car.SelectedIndex = track.SelectedIndex = period.SelectedIndex = mode.SelectedIndex = source.SelectedIndex = online.SelectedIndex = 0; return Task.FromResult(0); }

        public Task ShowJournal() { bests = false; return Task.FromResult(0); }

        public Task ShowBests() { bests = true; return Task.FromResult(0); }

        /// <summary>
        /// The card is cleared before the null check, so losing the selection leaves the detail
        /// area empty. historySelection lets a later Draw reselect the same session by id.
        /// </summary>
        public void ShowDetail(Dictionary<string, object> row) {
            detail.Children.Clear();
            if (row == null) return;
            owner.historySelection = S(row, "id", "");
            var card = owner.Card(detail, owner.HistoryCar(row) + " · " + owner.HistoryTrack(row));
            owner.LibraryText(card, owner.HistoryDate(row).ToString("dddd, d MMMM yyyy · HH:mm") + " · " + S(row, "mode", "") + " · " + (B(row, "online") ? "Online" : "Single player"), 13, false);
            owner.LibraryText(card, "Driver: " + S(row, "driver", "Unknown") + " · " + S(row, "state", "") + " · " + S(row, "source", ""), 12, false);
            // Missing laps or driving_s read "Unknown" or "Unavailable" rather than 0, so an
            // absent value is not shown as a zero.
            owner.LibraryText(card, "Completed laps: " + (Val(row, "laps", null) == null ? "Unknown" : S(row, "laps", "")) + "   ·   Best lap: " + owner.HistoryLap(row) + "   ·   Recorded driving: " + (Val(row, "driving_s", null) == null ? "Unavailable" : owner.HistoryDuration(N(row, "driving_s", 0))), 14, true);
            if (Val(row, "result_s", null) != null) owner.LibraryText(card, "EVO result time: " + owner.HistoryDuration(N(row, "result_s", 0)) + ". Result time is separate from recorded driving time.", 12, false);
            // The EVO-results note takes precedence; the mid-session note only appears for other
            // sources.
            if (S(row, "source", "") == "EVO results") owner.LibraryText(card, "Imported from your saved result. EVO does not store complete driving duration here; it is excluded from the recorded driving total.", 12, false);
            else if (B(row, "attached_mid_session")) owner.LibraryText(card, "Garage joined an existing session. Laps and best lap include the session so far; driving time includes only the period observed by Garage.", 12, false);
            owner.LibraryText(card, "Best laps are the times reported by EVO. Different weather, assists and mod configurations can affect comparisons.", 12, false).Foreground = owner.Brush("Dim");
            if (S(row, "result_file", "") != "") {
                owner.LibraryText(card, "Saved result: " + S(row, "result_file", ""), 12, false).Foreground = owner.Brush("Dim");
                // File.Exists is checked at click time because the result file may have gone since
                // import; explorer's /select argument opens the folder with that file highlighted.
                owner.Bar(card).Children.Add(owner.Btn("Show result file", delegate { if (File.Exists(S(row, "result_file", ""))) Process.Start("explorer.exe", "/select,\"" + S(row, "result_file", "") + "\""); else owner.status.Text = "This source result is no longer on disk. The journal entry is retained."; return Task.FromResult(0); }, false));
            }
        }

        public void Draw() {
            // "This year" starts at midnight on 1 January, while the 7- and 30-day options count
            // back from the current time. Any other label gives DateTime.MinValue, so no session
            // is filtered out by date.
            DateTime cutoff = Selected(period).Label == "Last 7 days" ? DateTime.Now.AddDays(-7) : Selected(period).Label == "Last 30 days" ? DateTime.Now.AddDays(-30) : Selected(period).Label == "This year" ? new DateTime(DateTime.Now.Year,1,1): DateTime.MinValue;
            // An empty Value on the car, track or mode combo means no restriction; source and
            // online compare labels instead. IndexOf with an empty search string returns 0, so an
            // empty search box matches every row.
            visible = items.Where(delegate(Dictionary<string, object> x) { return owner.HistoryDate(x) >= cutoff && (Convert.ToString(Selected(car).Value) == "" || owner.HistoryCarId(x) == Convert.ToString(Selected(car).Value)) && (Convert.ToString(Selected(track).Value) == "" || S(x, "track", "") == Convert.ToString(Selected(track).Value)) && (Convert.ToString(Selected(mode).Value) == "" || S(x, "mode", "") == Convert.ToString(Selected(mode).Value)) && (Selected(source).Label == "All records" || S(x, "source", "") == Selected(source).Label) && (Selected(online).Label == "All driving" || B(x, "online") == (Selected(online).Label == "Online")) && ((owner.HistoryCar(x) + " " + S(x, "car", "") + " " + S(x, "track", "") + " " + S(x, "layout", "") + " " + S(x, "mode", "") + " " + S(x, "driver", "")).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0); }).ToList();
            // Missing laps or driving_s add 0 to the totals; for example, sessions with 5 laps, 0
            // laps and no lap value show "5". The layout tile counts distinct HistoryTrack
            // strings.
            summary.Children.Clear(); string[][] results = new string[][] { new string[] { visible.Count.ToString(), "Sessions" }, new string[] { visible.Sum(delegate(Dictionary<string, object> x) { return N(x, "laps", 0); }).ToString("0", CultureInfo.InvariantCulture), "Completed laps" }, new string[] { owner.HistoryDuration(visible.Sum(delegate(Dictionary<string, object> x) { return N(x, "driving_s", 0); })), "Recorded driving" }, new string[] { visible.Select(delegate(Dictionary<string, object> x) { return owner.HistoryTrack(x); }).Distinct().Count().ToString(), "Track layouts" } };
            foreach (string[] result in results) { var cell = new StackPanel { Width = 220, Margin = new Thickness(0, 0, 14, 0) }; summary.Children.Add(cell); var stat = owner.Card(cell, null); owner.LibraryText(stat, result[0], 24, true).Foreground = owner.Brush("Accent"); owner.LibraryText(stat, result[1], 12, false); }
            count.Text = visible.Count + " sessions shown · " + visible.Count(delegate(Dictionary<string, object> x) { return Val(x, "driving_s", null) == null; }) + " result-only records without driving duration";
            warning.Text = N(response, "unmatched", 0) > 0 ? S(response, "unmatched", "") + " result files could not be matched to your driver profile and were skipped." : "";
            recorderState.Text = S(response, "status", "");
            // The active view's button gets the "Primary" style and the other gets the default
            // Button style, which is looked up by its type key.
            export.IsEnabled = visible.Count > 0; journal.Style = (Style)owner.Resources[bests ? (object)typeof(Button) : "Primary"]; personal.Style = (Style)owner.Resources[bests ? (object)"Primary" : typeof(Button)];
            // The old detail card is cleared here; selecting a row below repopulates it.
            area.Children.Clear(); detail.Children.Clear();
            if (visible.Count == 0) { owner.LibraryText(area, items.Count == 0 ? "No sessions recorded yet. Drive with Garage open, or wait for your existing EVO results to import." : "No sessions match these filters.", 15, false); return; }
            List<Dictionary<string, object>> display;
            if (bests) {
                // Only rows with a positive best_ms count. The "\0" separators keep keys distinct,
                // so car "A" with track "BC" cannot collide with "AB" and "C". Each group keeps
                // its lowest time; for example, 92000 and 90500 ms for the same car and layout
                // keep the 90500 row.
                display = visible.Where(delegate(Dictionary<string, object> x) { return N(x, "best_ms", 0) > 0; }).GroupBy(delegate(Dictionary<string, object> x) { return owner.HistoryCarId(x) + "\0" + S(x, "track", "") + "\0" + S(x, "layout", ""); }).Select(delegate(IGrouping<string, Dictionary<string, object>> g) { return g.OrderBy(delegate(Dictionary<string, object> x) { return N(x, "best_ms", 0); }).First(); }).OrderBy(delegate(Dictionary<string, object> x) { return owner.HistoryCar(x); }).ThenBy(delegate(Dictionary<string, object> x) { return owner.HistoryTrack(x); }).ToList();
                if (display.Count == 0) { owner.LibraryText(area, "No completed lap times in these sessions yet.", 13, false); return; }
            } else display = visible;
            // The labels are written into the shared row dictionaries, so they also stay in items;
            // they are recomputed on every draw.
            foreach (var row in display) { row["car_label"] = owner.HistoryCar(row); row["date_label"] = owner.HistoryDate(row).ToString("yyyy-MM-dd HH:mm"); row["track_label"] = owner.HistoryTrack(row); row["best_label"] = owner.HistoryLap(row); row["driving_label"] = Val(row, "driving_s", null) == null ? "—" : owner.HistoryDuration(N(row, "driving_s", 0)); row["laps_label"] = Val(row, "laps", null) == null ? "—" : S(row, "laps", ""); }
            DataGrid table = owner.Table(area, display, bests ? new string[] { "car_label", "track_label", "best_label", "date_label", "mode" } : new string[] { "date_label", "car_label", "track_label", "laps_label", "driving_label", "best_label", "state" });
            string[] headers = bests ? new string[] { "Car", "Track / layout", "Personal best", "Date", "Session" } : new string[] { "Date", "Car", "Track / layout", "Laps", "Driving", "Best lap", "Status" };
            // Headers are matched to columns by index, so each headers array must stay in the same
            // order and length as its key array above. Car and Track get double star width.
            for (int i = 0; i < headers.Length; i++) { table.Columns[i].Header = headers[i]; table.Columns[i].Width = new DataGridLength(headers[i] == "Car" || headers[i] == "Track / layout" ? 2 : 1, DataGridLengthUnitType.Star); }
            // The handler is attached before SelectedItem is set, so the initial selection also
            // reaches show. The previously shown id is preferred; otherwise the first row is used,
            // which the earlier returns guarantee exists.
            table.SelectionChanged += delegate(object s, SelectionChangedEventArgs e) { show(table.SelectedItem as Dictionary<string, object>); }; table.SelectedItem = display.FirstOrDefault(delegate(Dictionary<string, object> x) { return S(x, "id", "") == owner.historySelection; }) ?? display.First(); table.MouseDoubleClick += delegate { show(table.SelectedItem as Dictionary<string, object>); };
        }

        /// <summary>
        /// These four handlers ignore their event arguments and only call draw.
        /// </summary>
        public void RedrawOnClick(object s, RoutedEventArgs e) { draw(); }

        public void RedrawOnChecked(object s, RoutedEventArgs e) { draw(); }

        public void RedrawOnSearchChanged(object s, TextChangedEventArgs e) { draw(); }

        public void RedrawOnFilterChanged(object s, SelectionChangedEventArgs e) { draw(); }

        public async Task RefreshHistory() {
            var result = await owner.Call("history", null);
            // The response is discarded if owner.generation changed while the call was awaited.
            if (mine != owner.generation) return;
            // The signature combines the serialized items with status and unmatched. An identical
            // result skips draw, so the table and selection are not rebuilt for unchanged data.
            string signature = owner.json.Serialize(Val(result, "items", null)) + S(result, "status", "") + S(result, "unmatched", "");
            if (signature == last) return;
            last = signature; response = result; items = Rows(result, "items");
            draw();
        }
    }
}
