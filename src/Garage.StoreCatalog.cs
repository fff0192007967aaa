/*
 * Builds the Store page: it loads the mod catalog, shows a download queue that is polled once a
 * second, a searchable card grid of mods, and an operator list of takedown requests. The local
 * closures share state: the catalog response `store` (edited in place when installs finish),
 * `kindFilter`, the search box, and `draw` and `refreshQueue`, which call each other. After each
 * awaited call the code compares `mine` with `generation` and drops the result if the page has
 * since been replaced. `draw` is declared before `refreshQueue` but assigned after it, which is
 * why the queue code checks it for null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;

public partial class Garage : Window {
        /// <summary>
        /// `mine` is the generation number for this page load, and every await below is followed by
        /// a check against it. A warning line names the fallback source whenever the catalog's
        /// `source` is anything other than "online".
        /// </summary>
        async Task Catalog(int mine) { var store = await Call("store/catalog"); if (mine != generation) return; PageTitle("Store", "Community mods for Assetto Corsa EVO. Install in one click, and support the original authors."); if (S(store, "source", "") != "online") { var warning = Text("The online store could not be reached, so this is the " + S(store, "source", "") + " list.", 12, false); warning.Foreground = Brush("Warning"); page.Children.Add(warning); } var queueSection = Section(page, "Downloads"); queueSection.Style = (Style)Resources["CompactExpander"]; var queuePanel = (StackPanel)queueSection.Content; queuePanel.Children.Add(Text("Add several mods; downloads and installs run one at a time while Garage is open.", 12, false)); var queueList = new StackPanel(); queuePanel.Children.Add(queueList); Action draw = null; Func<Task> refreshQueue = null; refreshQueue = async delegate
            {
                var s = await Call("store/download-status");
                // Also stops when the window is closing, so a late response does not touch
                // controls that are being torn down.
                if (mine != generation || closing) return;
                queueList.Children.Clear();
                var state = S(s, "state", "");
                // The header counts queued entries, so three waiting items read "Downloads · 3
                // waiting", and an empty queue leaves a plain "Downloads".
                queueSection.Header = "Downloads" + (Rows(s, "queue").Count > 0 ? " · " + Rows(s, "queue").Count + " waiting" : "");
                // The section expands for any non-idle state, but it is never collapsed again
                // here.
                if (state != "idle") queueSection.IsExpanded = true;
                if (state == "waiting_game") queueList.Children.Add(Text("Close EVO to install " + S(s, "name", "") + ". Your download is ready.", 13, true));
                if (state == "downloading" || state == "installing")
                {
                    // `total` is clamped to at least 1 so the division cannot be by zero. For
                    // example, done 52428800 and total 104857600 give "50% · 50 / 100 MB", because
                    // 1048576 bytes make one MB.
                    double total = Math.Max(1, N(s, "total", 0)), done = N(s, "done", 0);
                    var line = state == "installing" ? "Installing " + S(s, "name", "") + "…" : "Downloading " + S(s, "name", "") + " · " + (int)(100 * done / total) + "% · " + Math.Round(done / 1048576) + " / " + Math.Round(total / 1048576) + " MB";
                    queueList.Children.Add(Text(line, 13, true));
                    // The value is capped at 100 in case `done` exceeds `total`. While installing,
                    // the bar is indeterminate because no byte progress applies.
                    var bar = new System.Windows.Controls.ProgressBar
                    {
                        Minimum = 0,
                        Maximum = 100,
                        Value = Math.Min(100, 100 * done / total),
                        IsIndeterminate = state == "installing",
                        Height = 5,
                        Margin = new Thickness(0, 6, 0, 8)
                    };
                    queueList.Children.Add(bar);
                }
                // Starts at 1 and rises once per queued row. It is still 1 after the loop only
                // when the queue was empty, which the empty-message check below relies on.
                int shown = 1;
                foreach (var q in Rows(s, "queue"))
                {
                    var row = Bar(queueList); row.Children.Add(Text((shown++) + ". " + S(q, "name", "") + " · Waiting", 12, false));
                    // `waitingId` is copied per row so each Remove button cancels its own entry.
                    // The click redraws the mod grid, and the queue list itself catches up on the
                    // next poll.
                    var waitingId = S(q, "id", ""); row.Children.Add(Btn("Remove", async delegate { await Call("store/download-cancel", Dict("id", waitingId)); if (draw != null) draw(); }, false));
                }
                var finished = Rows(s, "finished");
                bool changed = false;
                // Finished jobs that were installed mark the matching catalog mod as installed in
                // `store`. The grid is redrawn only if some flag actually changed, so the
                // one-second poll does not rebuild the cards each time.
                foreach (var result in finished.Where(r => S(r, "state", "") == "done" && B(r, "installed")))
                {
                    var mod = Rows(store, "mods").FirstOrDefault(m => S(m, "id", "") == S(result, "id", ""));
                    if (mod != null && !B(mod, "installed")) { mod["installed"] = true; changed = true; }
                }
                if (changed && draw != null) draw();
                // Shows at most four entries from the end of the finished list, last entry first.
                // Failed entries append the error text and are coloured as warnings.
                foreach (var result in finished.AsEnumerable().Reverse().Take(4))
                {
                    var text = S(result, "name", "") + (S(result, "state", "") == "done" ? (B(result, "installed") ? " · Installed" : " · Downloaded") : " · Failed: " + S(result, "error", ""));
                    var row = Text(text, 12, false);
                    if (S(result, "state", "") == "failed") row.Foreground = Brush("Warning");
                    queueList.Children.Add(row);
                }
                // The hint appears only when nothing is active, queued or finished.
                if (state == "idle" && shown == 1 && finished.Count == 0)
                    queueList.Children.Add(Text("No downloads queued. Choose mods below.", 12, false));
            };
            var toolbar = Bar(page);
            var search = Input("Search the store", "", false);
            Field(toolbar, "Search mods · name, author or description", search, 460);
            var kindFilter = "All";
            // Chip labels map to the kind values "track", "car" and "other", and "All" disables
            // the filter. No chip maps to "pack", so packs appear only under All.
            ChipRow(page, "Show", new object[] { "All", "Tracks", "Cars", "Other" }, "All", delegate (object o) { kindFilter = (string)o == "Tracks" ? "track" : (string)o == "Cars" ? "car" : (string)o == "Other" ? "other" : "All"; draw(); return Task.FromResult(0); });
            var grid = new WrapPanel();
            grid.Margin = new Thickness(0, 6, 0, 0);
            var pane = Pane(grid);
            page.Children.Add(pane);
            FitWorkspace(pane, 64);
            var empty = Text("No mods match.", 13, false);
            empty.Foreground = Brush("Dim");
            // Every text change rebuilds the whole grid.
            search.TextChanged += delegate { draw(); };
            draw = delegate
            {
                grid.Children.Clear();
                string query = search.Text.ToLowerInvariant();
                // Matching is a case-insensitive substring test over name, author and description
                // joined by spaces. An empty query matches every mod of the chosen kind.
                var visible = Rows(store, "mods").Where(m => (kindFilter == "All" || S(m, "kind", "") == kindFilter) && (query == "" || (S(m, "name", "") + " " + S(m, "author", "") + " " + S(m, "description", "")).ToLowerInvariant().Contains(query)));
                foreach (var m in visible)
                {
                    var card = Tile(grid, S(m, "name", "") + "\nby " + S(m, "author", "") + " · " + KindWord(S(m, "kind", "")) + " · " + ByteSize((long)N(m, "bytes", 0)) + (B(m, "installed") ? " · Installed" : ""), 360, 232);
                    AddModImage(card.Children, m, 334, 108);
                    card.Children.Add(Text(S(m, "description", ""), 12, false));
                    if (S(m, "kind", "") == "pack")
                    {
                        var included = new List<string>();
                        // A pack's contents arrive as a JSON string and are parsed into rows. A
                        // track with a layout is labelled "Track: id / layout", one without a
                        // layout "Track: id", and every other part "Car: id".
                        foreach (var part in Rows(S(m, "contents_json", "")))
                        {
                            var label = S(part, "kind", "") == "track" ? "Track: " + (S(part, "layout", "") != "" ? S(part, "track_id", "") + " / " + S(part, "layout", "") : S(part, "track_id", "")) : "Car: " + S(part, "car_id", "");
                            included.Add(label);
                        }
                        card.Children.Add(Text(included.Count > 0 ? "Includes " + included.Count + ": \n" + string.Join(", ", included) + "." : "Includes items hosted by the original authors.", 11, true));
                    }
                    if (S(m, "tags", "") != "") card.Children.Add(Text(S(m, "tags", ""), 11, true));
                    var benefits = Text(B(m, "include_server") ? "Workshop, servers & local install" : "Workshop & local install", 11, true);
                    benefits.Foreground = Brush("Gold");
                    card.Children.Add(benefits);
                    var bar = Bar(card.Children);
                    // Queued status is read from the queue in the catalog response `store`, not
                    // from the polled download status.
                    var modId = S(m, "id", ""); var inQueue = Rows(store, "queue").Any(x => S(x, "id", "") == modId);
                    // Exactly one action is shown: a queued note, an Installed button whose click
                    // does nothing, or Queue install. Queue install refreshes the queue at once
                    // when the call reports success.
                    if (inQueue) bar.Children.Add(Text("Queued for download", 12, false));
                    else if (B(m, "installed")) bar.Children.Add(Btn("Installed ✓", delegate { return Task.FromResult(0); }));
                    else bar.Children.Add(Btn("Queue install", async delegate { var r = await Call("store/install", Dict("id", modId)); if (B(r, "success") && refreshQueue != null) await refreshQueue(); }, true));
                    bar.Children.Add(Btn("Download only", async delegate
                    {
                        // The extension is the text after the last dot of `archive_url`,
                        // lowercased, so ".../pack.zip" gives "zip".
                        var ext = S(m, "archive_url", "").Split('.').LastOrDefault().ToLowerInvariant();
                        // Any character in the id other than a letter, digit, '-' or '_' becomes
                        // '_', so "my mod.v2" becomes "my_mod_v2". A missing id falls back to
                        // "mod".
                        var safe = new string(S(m, "id", "mod").ToCharArray().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
                        var path = GetSaveFileName("Content files|*." + ext + "|All files|*.*", Path.Combine(Downloads, safe + "." + ext), "Download " + S(m, "name", ""));
                        // A cancelled save dialog returns null and skips the call. The toast
                        // prefers the path the backend returns over the chosen one.
                        var r = path == null ? null : await Call("store/download", Dict("id", S(m, "id", ""), "dest", path));
                        if (r != null && B(r, "success")) Toast("Downloaded to " + S(r, "path", path));
                    }, false));
                    bar.Children.Add(Btn("Creator", async delegate { await OpenLink(S(m, "site_url", "")); }, false));
                    bar.Children.Add(Btn("Donate", async delegate { await OpenLink(S(m, "donate_url", "")); }, false));
                    bar.Children.Add(Btn("Report", async delegate { await ShowTakedown(m); }, false));
                }
                // `empty` stays in the grid as its last child and is only shown or hidden. It
                // takes up a child slot itself, so the count check runs before it is added.
                empty.Visibility = grid.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (!grid.Children.Contains(empty)) grid.Children.Add(empty);
            };
            draw();
            // Polls until the window closes or the page is replaced. The first exception stops
            // polling for good and shows a status message.
            Func<Task> refreshQueueSoon = async delegate
            {
                while (!closing && mine == generation)
                {
                    try
                    {
                        await refreshQueue();
                    }
                    catch
                    {
                        if (!closing && mine == generation) status.Text = "Could not refresh downloads";
                        break;
                    }
                    await Task.Delay(1000);
                }
            };
            // Not awaited, so `Catalog` carries on building the page while polling runs in the
            // background.
            refreshQueueSoon();
            var reviewSection = Section(page, "Store requests (operators)");
            var reviewPanel = (StackPanel)reviewSection.Content;
            reviewPanel.Children.Add(Text("Takedown requests sent to the store. Only store operators can load this list.", 12, false));
            var reviewList = new StackPanel();
            Func<Task> loadRequests = null;
            // Marking a request handled awaits `loadRequests` again, so the list rebuilds with the
            // new status.
            loadRequests = async delegate
            {
                var requests = await Call("store/requests");
                if (mine != generation) return;
                reviewList.Children.Clear();
                var items = Rows(requests, "items");
                if (items.Count == 0) reviewList.Children.Add(Text("No requests yet.", 12, false));
                foreach (var request in items)
                {
                    // Takedowns are titled by `mod_id` and other requests by `name`. Any status
                    // other than "open" adds "(closed)".
                    var card = Card(reviewList, (S(request, "kind", "") == "takedown" ? "Takedown: " : "Submission: ") + (S(request, "kind", "") == "takedown" ? S(request, "mod_id", "") : S(request, "name", "")) + (S(request, "status", "") == "open" ? "" : " (closed)"));
                    // `created` is read as Unix seconds and shown in local time using the short
                    // "g" format.
                    card.Children.Add(Text("From " + S(request, "name", "") + " · " + S(request, "contact", "") + (S(request, "username", "") != "" ? " · account " + S(request, "username", "") : "") + " · " + DateTimeOffset.FromUnixTimeSeconds((long)N(request, "created", 0)).LocalDateTime.ToString("g"), 12, true));
                    var detail = Text(S(request, "details", ""), 12, false); detail.TextWrapping = TextWrapping.Wrap; card.Children.Add(detail);
                    var link = S(request, "link", ""); var requestId = S(request, "id", "");
                    var links = Bar(card);
                    if (link.StartsWith("https://")) links.Children.Add(Btn("Open link", async delegate { await OpenLink(link); }, false));
                    if (S(request, "status", "") == "open") links.Children.Add(Btn("Mark handled", async delegate { await Call("store/review-resolve", Dict("id", requestId)); await loadRequests(); }, false));
                }
            };
            var reviewBar = Bar(reviewPanel);
            // Requests load only when this button is clicked, never when the page opens.
            reviewBar.Children.Add(Btn("Load requests", async delegate { await loadRequests(); }, false));
            reviewPanel.Children.Add(reviewList);
        }
}
