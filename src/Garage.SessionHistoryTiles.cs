/*
 * Builds the Session History page from one history fetch, with recorder status, search and filter
 * controls, a Sessions/Personal bests switch, a tile grid and a detail panel. draw filters either
 * the session items or the personal bests and stores the result for CSV export. It then lays tiles
 * out in rows sized to the available width. Clicking a tile calls show, which fills the detail
 * panel with result tables. For sessions, show also adds centre-of-gravity telemetry, lap tables
 * and race results. Both closures increment the shared shown counter, so a slow detail load can
 * tell it was replaced. A poll refetches the history and navigates to it again when its
 * fingerprint changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

public partial class Garage : Window
{
    private async Task ShowHistory(int mine)
    {
        var response = await Call("history", null);
        // Stops if the generation moved on while the history call was pending, so an old response
        // never draws over a newer page.
        if (mine != generation) return;
        LibraryText(page, "Session History", 26, true);
        LibraryText(page, "Your driving journal and personal bests, organised by car and track layout.", 13, false);

        var recorder = Card(page, null);
        // Shows the response's status text in the accent colour.
        var recorderState = LibraryText(recorder, S(response, "status", ""), 15, true);
        recorderState.Foreground = Brush("Accent");
        LibraryText(recorder, "Keep Garage open to record driving time. Existing EVO results import automatically, including sessions driven with Garage closed. Replays and other drivers’ cars are excluded.", 12, false);
        var warning = LibraryText(recorder, "", 12, false);

        var summary = Bar(page);
        var filters = Card(page, null);
        var row = Bar(filters);
        var q = Input("Search session history", "", false);
        Field(row, "Search car, track, session or driver", q, 290);
        var periodBox = Strings("History period", new object[] { "All time", "Last 7 days", "Last 30 days", "This year" }, null);
        Field(row, "Period", periodBox, 150);
        var advanced = Section(filters, "More filters");
        var more = Bar((StackPanel)advanced.Content);
        // The car, track and session choices below come from the session items only, not from the
        // personal bests.
        var items = Rows(response, "items");
        // Cars are grouped by HistoryCarId. Each choice is labelled with the first item's car
        // name, falling back to its car_id and then to the group key.
        var carBox = Select("History car", new[] { new Choice("", "All cars", null) }.Concat(items.GroupBy(HistoryCarId).OrderBy(g => S(g.First(), "car", "")).Select(g => new Choice(g.Key, S(g.First(), "car", S(g.First(), "car_id", g.Key)), null))), null);
        Field(more, "Car", carBox, 225);
        // Track and session choices list each distinct name once, sorted, after an empty-valued
        // "all" choice.
        var trackBox = Select("History track", new[] { new Choice("", "All tracks", null) }.Concat(items.Select(r => S(r, "track", "")).Distinct().OrderBy(x => x).Select(l => new Choice(l, l, null))), null);
        Field(more, "Track", trackBox, 225);
        var modeBox = Select("History session", new[] { new Choice("", "All sessions", null) }.Concat(items.Select(r => S(r, "mode", "")).Distinct().OrderBy(x => x).Select(l => new Choice(l, l, null))), null);
        Field(more, "Session", modeBox, 180);
        var sourceBox = Strings("History source", new object[] { "All records", "Live telemetry", "EVO results" }, null);
        Field(more, "Source", sourceBox, 165);
        var onlineBox = Strings("History connection", new object[] { "All driving", "Single player", "Online" }, null);
        Field(more, "Connection", onlineBox, 165);
        var actions = Bar(filters);
        actions.Children.Add(Btn("Refresh results", async () => await Nav("history")));
        // Each draw replaces this list with its filtered rows, so export writes what the page
        // currently lists.
        var visibleRows = new List<Dictionary<string, object>>();
        var export = Btn("Export filtered sessions to CSV", async () =>
        {
            if (!visibleRows.Any()) { await Msg("Export sessions", "There are no matching sessions to export.", true); return; }
            // Invariant culture keeps the file name timestamp digit-only whatever the user's
            // locale.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture);
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Export sessions", FileName = "EVO_Garage_Sessions_" + stamp + ".csv", Filter = "CSV spreadsheet (*.csv)|*.csv" };
            if (dialog.ShowDialog(this) != true) return;
            // Field keys in the same order as the header labels below; both arrays have 16
            // entries.
            string[] columns = new[] { "date", "finished", "car", "track_base", "track_layout", "session_type", "online", "duration", "fastest_lap", "laps", "starting_position", "position", "cut_turn_count", "source", "player", "completed" };
            var csv = new StringBuilder();
            csv.AppendLine(string.Join(",", new[] { "When", "Finished", "Car", "Track", "Layout", "Session", "ONLINE", "Time driven", "Best lap", "Laps", "Starting position", "Position", "CUTS", "Source", "Player", "Completed" }.Select(Quote)));
            foreach (Dictionary<string, object> entry in visibleRows)
            {
                // The When column uses date, or finished when date is absent. The T and Z of an
                // ISO timestamp are removed, leaving a space-separated date and time.
                object time = Val(entry, "date", null) ?? Val(entry, "finished", null);
                csv.AppendLine(string.Join(",", columns.Select(c => c == "date" ? Quote((time == null ? "" : time.ToString().Replace("T", " ").Replace("Z", ""))) : Quote(S(entry, c, "")))));
            }
            // Written as UTF-8 with a byte order mark.
            File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
            await Msg("Export complete", "Saved " + visibleRows.Count + " sessions to " + dialog.FileName + ".", true);
        });
        actions.Children.Add(export);
        // Each reset fires its control's change event, so draw runs once per reset control rather
        // than once at the end.
        actions.Children.Add(Btn("Clear filters", async () => { q.Clear(); carBox.SelectedIndex = 0; trackBox.SelectedIndex = 0; modeBox.SelectedIndex = 0; periodBox.SelectedIndex = 0; sourceBox.SelectedIndex = 0; onlineBox.SelectedIndex = 0; }));
        var count = LibraryText(filters, "", 12, false);
        var modeBar = Bar(page);
        // false lists sessions and true lists personal bests. draw reads this flag on every run.
        bool bests = false;
        var journal = Btn("Sessions", () => { bests = false; return Task.FromResult(0); }, true);
        var personal = Btn("Personal bests", () => { bests = true; return Task.FromResult(0); }, false);
        modeBar.Children.Add(journal);
        modeBar.Children.Add(personal);
        var area = new StackPanel(); page.Children.Add(area);
        var detail = new StackPanel(); page.Children.Add(detail);
        // shown counts draws and detail openings. show compares its own number with it after
        // awaiting.
        Action<Dictionary<string, object>> show = null; Action draw = null; int shown = 0;
        draw = () =>
        {
            // A redraw clears the detail panel, so a card that is still loading stops adding to it.
            ++shown;
            // Personal bests come from their own response list. Sessions use items.
            List<Dictionary<string, object>> source = bests ? Rows(response, "personal_bests") : items, filtered;
            int periodIndex = periodBox.SelectedIndex;
            Func<Dictionary<string, object>, bool> inPeriod = r =>
            {
                // Uses date, otherwise finished. Text that fails to parse fails the period test,
                // so undated rows disappear once a period is chosen.
                string itemTime = S(r, "date", "") != "" ? S(r, "date", "") : S(r, "finished", "");
                DateTime when;
                if (!DateTime.TryParse(itemTime, out when)) return false;
                // Index 1 keeps the last 7 days, index 2 the last 30 days and index 3 the current
                // calendar year. Index 0, all time, is handled before this is called.
                return periodIndex == 1 ? when >= DateTime.Now.AddDays(-7) : periodIndex == 2 ? when >= DateTime.Now.AddDays(-30) : when.Year == DateTime.Now.Year;
            };
            string carId = Convert.ToString(Selected(carBox).Value), trackName = Convert.ToString(Selected(trackBox).Value), modeName = Convert.ToString(Selected(modeBox).Value);
            // The search text is matched whole, not split into words, against car, track, mode and
            // player joined by spaces. The period filter never applies to personal bests.
            filtered = source.Where(r => (q.Text == "" || (S(r, "car", "") + " " + S(r, "track", "") + " " + S(r, "mode", "") + " " + S(r, "player", "")).IndexOf(q.Text, StringComparison.OrdinalIgnoreCase) >= 0) &&
                (periodIndex <= 0 || bests || inPeriod(r)) &&
                (carId == "" || HistoryCarId(r) == carId) &&
                (trackName == "" || S(r, "track", "") == trackName) && (modeName == "" || S(r, "mode", "") == modeName) &&
                (sourceBox.SelectedIndex <= 0 || (sourceBox.SelectedIndex == 2 ? S(r, "source", "") == "EVO results" : (bests || S(r, "source", "Garage telemetry") != "EVO results"))) &&
                (onlineBox.SelectedIndex <= 0 || (onlineBox.SelectedIndex == 1 && !B(r, "online")) || (onlineBox.SelectedIndex == 2 && B(r, "online")))).ToList();
            visibleRows = filtered.ToList();
            area.Children.Clear();
            count.Text = filtered.Count + " of " + source.Count + " " + (bests ? "personal bests" : "sessions");
            export.IsEnabled = visibleRows.Any(); export.ToolTip = export.IsEnabled ? "Save the filtered session rows to a CSV spreadsheet." : "Available when the filtered sessions list contains rows.";
            if (!filtered.Any())
            {
                // The empty message depends on the mode. The detail panel is cleared so it cannot
                // describe a row that is no longer listed.
                var empty = LibraryText(area, bests ? "No personal-best records match these filters. Personal bests only improve when a driving session records confirmed lap or sector timing." : "No driving sessions match these exact filters. Check EVO once for installed track layouts, adjust the filters, or clear them.", 13, true);
                if (bests) empty.Foreground = Brush("Warning");
                LibraryText(area, "Tracks only appear when listed at Content\\tracks and cars only when listed at Content\\cars.", 12, false);
                detail.Children.Clear();
                return;
            }
            // After layout there is one column per 300 pixels of area width, at least one, so a
            // width of 950 gives 3. Before layout the area width is 0, so the window width
            // decides: below 900 gives 1, below 1220 gives 2, otherwise 3.
            int columnsCount = area.ActualWidth > 0 ? Math.Max(1, (int)(area.ActualWidth / 300)) : (ActualWidth < 900 ? 1 : ActualWidth < 1220 ? 2 : 3);
            for (int start = 0; start < filtered.Count; start += columnsCount)
            {
                var cardRow = new Grid { Margin = new Thickness(0, 0, 0, 15) };
                // Star columns share the width, with 15-pixel gap columns between them. Three
                // tiles make 5 definitions, so a tile's offset maps to grid column offset × 2 (0,
                // 2, 4).
                for (int i = 0; i < columnsCount; i++) { cardRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); if (i < columnsCount - 1) cardRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) }); }
                for (int offset = 0; offset < columnsCount; offset++)
                {
                    // The last row may be only partly filled.
                    int index = start + offset; if (index >= filtered.Count) break;
                    Dictionary<string, object> entry = filtered[index];
                    var tile = Card(null, null);
                    Grid.SetColumn(tile, offset * 2); cardRow.Children.Add(tile);
                    LibraryText(tile, S(entry, "car", ""), 15, true);
                    LibraryText(tile, S(entry, "track", ""), 13, false);
                    LibraryText(tile, (bests ? S(entry, "mode", "") : S(entry, "source", "")) + " · " + S(entry, "date", "").Replace("T", " ") + " " + S(entry, "finished", "").Replace("T", " "), 12, false);
                    // Lap or cut counts that fail to parse show as 0.
                    int laps = 0; int.TryParse(S(entry, "laps", "0"), out laps); int cuts = 0; int.TryParse(S(entry, "cut_turn_count", "0"), out cuts);
                    // The start → finish reasons appear only on sessions that are not EVO results.
                    // A row without a source counts as Garage telemetry here.
                    string panelResult = bests || S(entry, "source", "Garage telemetry") == "EVO results" ? "" : S(entry, "start_reason", "Ready to drive") + " → " + S(entry, "finish_reason", "Record ended") + "\n";
                    LibraryText(tile, "Time driven: " + S(entry, "duration", "0:00") + "\n" + panelResult + (bests ? "" : S(entry, "track_layout", "No layout name") + " · " + S(entry, "track_length_km", "0") + " km"), 12, false);
                    var values = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
                    // Personal bests show their value and typical lap. Sessions show their best
                    // and average laps.
                    Panel(values, "best", "Best lap", bests ? S(entry, "value", "No best recorded") : S(entry, "best_lap", "No lap result"), "Accent");
                    Panel(values, "av", "Typical lap", bests ? S(entry, "typical_lap", "No lap history") : S(entry, "average_lap", "No lap result"), "Accent");
                    if (!bests)
                    {
                        Panel(values, "start", "Starting position", S(entry, "starting_position", "No result"), "Accent");
                        Panel(values, "pos", "Position", S(entry, "position", "No result"), "Accent");
                        Panel(values, "status", "Completion", S(entry, "completed", ""), "Accent");
                    }
                    Panel(values, "laps", "Laps", laps.ToString(), "Accent");
                    if (!bests)
                    {
                        // Cuts colour: 0 is Success, 1 to 4 is Warning, and 5 or more is Danger.
                        Panel(values, "cuts", "CUTS", cuts.ToString(), cuts == 0 ? "Success" : cuts < 5 ? "Warning" : "Danger");
                        Panel(values, "online", "Connection", B(entry, "online") ? "Online" : "Single player", "Accent");
                        Panel(values, "source", "Source", S(entry, "source", "Garage telemetry"), "Accent");
                    }
                    tile.Children.Add(values);
                    // BringIntoView is queued on the dispatcher so it runs after show has started
                    // filling the detail panel.
                    Open(tile, null, () => { show(entry); page.Dispatcher.BeginInvoke(new Action(() => detail.BringIntoView(new Rect(0, 0, 1, 1)))); return Task.FromResult(0); });
                }
                area.Children.Add(cardRow);
            }
            // A redraw closes any open detail, matching the shown increment at the start of draw.
            detail.Children.Clear();
        };
        show = async entry =>
        {
            // Taking a new number marks this load as current and makes any earlier load stale.
            int opened = ++shown;
            detail.Children.Clear();
            detail.Children.Add(Text(S(entry, "car", "") + "  ·  " + S(entry, "track", ""), 18, true));
            detail.Children.Add(Text(S(entry, "mode", "") + "  ·  " + S(entry, "track_id", "") + "  ·  " + S(entry, "track_length_km", "0") + " km"));
            // The resultant-best table is shown for both sessions and personal bests.
            var results = Table(detail, Rows(entry, "resultant_best"), new[] { "measurement", "scope", "value", "detail" });
            results.MaxHeight = 220;
            results.Columns[0].Header = "Measurement"; results.Columns[0].Width = new DataGridLength(118);
            results.Columns[1].Header = "Session scope"; results.Columns[1].Width = new DataGridLength(200);
            results.Columns[2].Header = "Resultant best"; results.Columns[2].Width = new DataGridLength(125);
            results.Columns[3].Header = "More detail"; results.Columns[3].Width = new DataGridLength(225);
            if (!bests)
            {
                var timing = Table(detail, Rows(entry, "lap_timing"), new[] { "lap", "car", "recorded", "speed_state", "best_lap", "typical_lap", "average_lap", "sector1", "sector2", "chronological_sector1", "chronological_sector2", "chronological_lap_time", "cut_turn_count", "timing_status" });
                timing.MaxHeight = 220;
                timing.Columns[0].Header = "Lap"; timing.Columns[1].Header = "Car"; timing.Columns[2].Header = "Captured"; timing.Columns[3].Header = "Speed state"; timing.Columns[4].Header = "Fastest lap"; timing.Columns[5].Header = "Typical";
                timing.Columns[6].Header = "Average lap"; timing.Columns[7].Header = "Verified S1"; timing.Columns[8].Header = "Verified S2"; timing.Columns[9].Header = "Completed S1"; timing.Columns[10].Header = "Completed S2"; timing.Columns[11].Header = "Completed lap"; timing.Columns[12].Header = "CUTS"; timing.Columns[13].Header = "Timing status";
                // The centre-of-gravity block runs inside WithTimeout. The two tables above are
                // already in the panel while it awaits.
                await WithTimeout("centre of gravity", null, async () =>
                {
                    var centre = new StackPanel {
                        Background = Brush("Panel"), MaxWidth = 1220, Margin = new Thickness(16, 14, 16, 18), HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                    };
                    detail.Children.Add(centre);
                    centre.Children.Add(Text("Centre of gravity telemetry", 16, true));
                    centre.Children.Add(Text("Research study · experimental · requires verification", 12, false));
                    centre.Children.Add(Text("Distances in millimetres. Lateral is left negative and right positive; longitudinal is rear negative and front positive; vertical is below negative and above positive. Lateral and longitudinal follow the car rather than the camera. No fixed competitive reading is comparable to another car model until each model has been separately calibrated.", 12, false));
                    LibraryText(centre, "Z calibration is currently gross-mass only. Until the dashboard exposes reliable ballast and dry mass, EVO cannot distinguish payload from true centre-of-gravity height.", 12, false);
                    await AddCentreOfGravityPanel(centre, entry, null);
                    // The coverage scan uses the page data's user_car, not this entry's car, and
                    // its result is passed to the historical scan.
                    var scan = await AddCentreOfGravityCoverage(centre, Val(Data, "user_car", null), null);
                    HistoricalCentreOfGravityScan(Val(Data, "user_car", null), scan);
                }, null);
                // Another card or a redraw has replaced this entry's detail meanwhile.
                if (opened != shown) return;
                // The tables from here on are added only when this load is still the current one.
                var laps = Table(detail, Rows(entry, "laps"), new[] { "lap", "verified_time", "invalid", "in_lap", "out_lap", "pit_used", "off_track", "session_type", "result_type", "completed_lap", "car", "source", "timing_status" });
                laps.MaxHeight = 260;
                laps.Columns[0].Header = "Lap"; laps.Columns[1].Header = "Verified sector time"; laps.Columns[2].Header = "Cut"; laps.Columns[3].Header = "In-lap"; laps.Columns[4].Header = "Out-lap";
                laps.Columns[5].Header = "Pit"; laps.Columns[6].Header = "Off track"; laps.Columns[7].Header = "Session"; laps.Columns[8].Header = "Result"; laps.Columns[9].Header = "Completed lap"; laps.Columns[10].Header = "Car"; laps.Columns[11].Header = "Source"; laps.Columns[12].Header = "Evidence";
                var times = Table(detail, Rows(entry, "chronological_times"), new[] { "lap", "session_time", "sector1", "split_ms", "sector2", "terminator" });
                times.MaxHeight = 220;
                times.Columns[0].Header = "Lap"; times.Columns[1].Header = "Session time"; times.Columns[2].Header = "Sector 1"; times.Columns[3].Header = "Split (ms)"; times.Columns[4].Header = "Sector 2"; times.Columns[5].Header = "Completed lap";
                // A second, narrower view of the same laps rows, using default column headers.
                var results2 = Table(detail, Rows(entry, "laps"), new[] { "lap", "car", "invalid", "mod", "timing_status", "source" });
                results2.MaxHeight = 255;
                await AddRaceResult(detail, entry, null);
            }
            else detail.Children.Add(Text("This is the confirmed personal-best result. Use a driving session for the surrounding context and detailed session record."));
        };
        // Both switch buttons also redraw when clicked.
        journal.Click += (s, e) => draw();
        personal.Click += (s, e) => draw();
        q.TextChanged += (s, e) => draw();
        // Any filter change redraws the tiles, which also closes the open detail.
        foreach (var box in new[] { carBox, trackBox, periodBox, modeBox, sourceBox, onlineBox }) box.SelectionChanged += (s, e) => draw();
        draw.Invoke();
        // Fingerprint of items, status and unmatched from the first response. Each poll compares
        // against it.
        string last = json.Serialize(Val(response, "items", null)) + S(response, "status", "") + S(response, "unmatched", "");
        // Every poll refetches the history, and returns without acting once the page generation
        // has changed.
        Poll(async () =>
        {
            var latest = await Call("history", null);
            if (mine != generation)
            {
                return;
            }
            string fingerprint = json.Serialize(Val(latest, "items", null)) + S(latest, "status", "") + S(latest, "unmatched", "");
            // A changed fingerprint is stored, and the history page is navigated to again.
            if (fingerprint != last)
            {
                last = fingerprint;
                await Nav("history");
            }
        }, 5);
    }
}
