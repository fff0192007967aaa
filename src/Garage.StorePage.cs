/*
 * Builds the store page: it loads the mod catalogue once, draws a filterable grid of mod cards,
 * and shows a download queue that is refreshed every second. Buttons send requests to the backend
 * through the owner's Call method, for downloads, queue removal, takedown requests and closing
 * operator requests. StoreTab holds the state that these callbacks share: the cached catalogue,
 * the filter, and the panels they redraw. Each async step checks the page counter before touching
 * the UI, so a reply that arrives after the user has left the page is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window {
    /// <summary>
    /// The mine argument is this page's counter value; every later await compares it with the
    /// owner's generation before changing the UI.
    /// </summary>
    async Task StorePage(int mine) {
        StoreTab tab = new StoreTab();
        tab.owner = this;
        tab.mine = mine;
        tab.store = await this.Call("store/catalog", null);
        // If the counter moved on while the catalogue loaded, another page has replaced this one,
        // so nothing is drawn.
        if (mine != this.generation) return;
        this.PageTitle("Store", "Community mods for Assetto Corsa EVO. Install in one click, and support the original authors.");
        // Any source other than "online" shows a warning naming that source, so a fallback
        // catalogue is visibly marked.
        if (S(tab.store, "source", "") != "online") {
            TextBlock warning = this.Text("The online store could not be reached, so this is the " + S(tab.store, "source", "") + " list.", 12, false);
            warning.Foreground = this.Brush("Warning");
            this.page.Children.Add(warning);
        }
        tab.queueSection = this.Section(this.page, "Downloads");
        tab.queueSection.Style = (Style)this.Resources["CompactExpander"];
        StackPanel queuePanel = (StackPanel)tab.queueSection.Content;
        queuePanel.Children.Add(this.Text("Add several mods; downloads and installs run one at a time while Garage is open.", 12, false));
        tab.queueList = new StackPanel();
        queuePanel.Children.Add(tab.queueList);
        // The queue refresher is stored as a delegate so the poller, the download buttons and each
        // Remove button all call the same method.
        tab.refreshQueue = tab.RefreshQueue;
        WrapPanel toolbar = this.Bar(this.page);
        tab.search = this.Input("Search the store", "", false);
        this.Field(toolbar, "Search mods · name, author or description", tab.search, 460);
        // An empty kindFilter means no kind restriction; the chip row below replaces it through
        // SetKindFilter.
        tab.kindFilter = "";
        this.ChipRow(this.page, "Show", new object[] { "All", "Tracks", "Cars", "Other" }, "All", tab.SetKindFilter);
        tab.grid = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        ScrollViewer pane = this.Pane(tab.grid);
        this.page.Children.Add(pane);
        this.FitWorkspace(pane, 64);
        tab.empty = this.Text("No mods match.", 13, false);
        tab.empty.Foreground = this.Brush("Dim");
        tab.search.TextChanged += tab.OnSearchChanged;
        // draw is shared by the search box, the kind chips and RefreshQueue, so every change
        // rebuilds the grid in the same way.
        tab.draw = tab.DrawMods;
        tab.draw();
        // The download queue is polled every second while the page is shown.
        this.Poll(tab.refreshQueue, 1);
        Expander reviewSection = this.Section(this.page, "Store requests (operators)");
        StackPanel reviewPanel = (StackPanel)reviewSection.Content;
        reviewPanel.Children.Add(this.Text("Takedown requests sent to the store. Only store operators can load this list.", 12, false));
        tab.reviewList = new StackPanel();
        tab.loadRequests = tab.LoadRequests;
        // The request list loads only when an operator presses the button, never on page open.
        this.Bar(reviewPanel).Children.Add(this.Btn("Load requests", tab.loadRequests, false));
        reviewPanel.Children.Add(tab.reviewList);
    }

    private sealed partial class StoreTab {
        public Dictionary<string, object> store;
        public Expander queueSection;
        public StackPanel queueList;
        public Action draw;
        public Func<Task> refreshQueue;
        public TextBox search;
        public string kindFilter;
        public WrapPanel grid;
        public TextBlock empty;
        public StackPanel reviewList;
        public Func<Task> loadRequests;
        public Garage owner;
        public int mine;

        /// <summary>
        /// Maps the chip label to a catalogue kind: "Tracks" becomes "track", "Cars" becomes "car",
        /// "All" becomes the empty no-filter value, and any other label becomes "other". The grid
        /// is then redrawn.
        /// </summary>
        public Task SetKindFilter(object v) {
            string text = Convert.ToString(v);
            this.kindFilter = ((text == "All") ? "" : (text == "Tracks" ? "track" : (text == "Cars" ? "car" : "other")));
            this.draw();
            return Task.FromResult<int>(0);
        }

        public void OnSearchChanged(object s, TextChangedEventArgs e) {
            this.draw();
        }

        /// <summary>
        /// Rebuilds the whole grid from the cached catalogue each time, so cards always reflect the
        /// current filter and any installed flags set by RefreshQueue.
        /// </summary>
        public void DrawMods() {
            this.grid.Children.Clear();
            List<Dictionary<string, object>> list = Garage.Rows(this.store, "mods").Where(delegate(Dictionary<string, object> m) {
                // Keeps a mod when its kind matches and its name, author and description together
                // contain the search text, ignoring case. An empty search box matches every mod,
                // because IndexOf of an empty string returns 0.
                return (this.kindFilter == "" || Garage.S(m, "kind", "") == this.kindFilter) && (Garage.S(m, "name", "") + " " + Garage.S(m, "author", "") + " " + Garage.S(m, "description", "")).IndexOf(this.search.Text, StringComparison.OrdinalIgnoreCase) >= 0;
            }).ToList();
            if (list.Count == 0) {
                this.grid.Children.Add(this.empty);
            }
            foreach (Dictionary<string, object> mod in list) {
                StackPanel panel = new StackPanel {
                    Width = 300.0,
                    Margin = new Thickness(0.0, 0.0, 10.0, 0.0)
                };
                this.grid.Children.Add(panel);
                StackPanel card = this.owner.Card(panel, Garage.S(mod, "name", ""));
                // Any kind other than "car" or "other" is labelled Track, including a missing
                // kind.
                card.Children.Add(this.owner.Text(((Garage.S(mod, "kind", "") == "car") ? "Car" : ((Garage.S(mod, "kind", "") == "other") ? "Other" : "Track")) + " · by " + Garage.S(mod, "author", "") + (Garage.B(mod, "installed") ? " · Installed" : ""), 12.0, true));
                TextBlock description = this.owner.Text(Garage.S(mod, "description", ""), 12.0, false);
                description.TextWrapping = TextWrapping.Wrap;
                description.MaxHeight = 56.0;
                description.TextTrimming = TextTrimming.CharacterEllipsis;
                description.ToolTip = Garage.S(mod, "description", "");
                card.Children.Add(description);
                // path, modId and the form controls below are declared inside the loop, so each
                // card's button callbacks capture their own mod.
                string path = Garage.S(mod, "page", "");
                string modId = Garage.S(mod, "id", "");
                WrapPanel buttons = this.owner.Bar(card);
                buttons.Orientation = Orientation.Horizontal;
                Dictionary<string, object> download = Garage.Obj(Garage.Val(mod, "download", null));
                // A mod gets a download button only when its download object carries a non-empty
                // key.
                bool hasDownload = Garage.S(download, "key", "") != "";
                if (hasDownload) {
                    // The size is rounded to whole megabytes with a floor of 1. For example,
                    // 5,500,000 bytes / 1,048,576 ≈ 5.25, which shows as 5 MB, and a missing size
                    // shows as 1 MB.
                    buttons.Children.Add(this.owner.Btn(string.Concat(new object[] {
                        Garage.B(mod, "installed") ? "Reinstall" : "Download and install", " (", Math.Max(1.0, Math.Round(Garage.N(download, "bytes", 0.0) / 1048576.0)), " MB)"
                    }), async delegate {
                        Dictionary<string, object> result = await this.owner.Call("plugins", null);
                        // Throwing here stops the click before anything is queued while the
                        // backend reports the game running.
                        if (Garage.B(result, "running")) {
                            throw new InvalidOperationException("Close EVO before installing mods.");
                        }
                        // A first install goes straight ahead; a reinstall asks for confirmation
                        // and sends overwrite as true.
                        if (!Garage.B(mod, "installed") || MessageBox.Show(this.owner, "Replace the installed files for " + Garage.S(mod, "name", "") + "?", "Reinstall mod", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                            await this.owner.Call("store/download", Garage.D(new object[] {
                                "id", modId, "install", true, "overwrite", Garage.B(mod, "installed")
                            }));
                            this.owner.status.Text = Garage.S(mod, "name", "") + " added to downloads";
                            // Refreshing right away shows the new queue entry without waiting for
                            // the next poll.
                            await this.refreshQueue();
                        }
                    }, true));
                }
                // Only https pages get an Open button. A mod with no such page and no download
                // shows a notice instead, so a card never ends up with only the takedown button
                // and no explanation.
                if (path.StartsWith("https://")) {
                    buttons.Children.Add(this.owner.Btn("Open author's page", delegate {
                        this.owner.OpenPath(path);
                        return Task.FromResult<int>(0);
                    }, false));
                } else if (!hasDownload) {
                    buttons.Children.Add(this.owner.Text("Original download page not published yet.", 12.0, false));
                }
                StackPanel takedownForm = new StackPanel {
                    Visibility = Visibility.Collapsed
                };
                buttons.Children.Add(this.owner.Btn("Request takedown", delegate {
                    // The same button both opens and closes the form.
                    takedownForm.Visibility = ((takedownForm.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible);
                    return Task.FromResult<int>(0);
                }, false));
                card.Children.Add(takedownForm);
                takedownForm.Children.Add(this.owner.Text("For the mod's author or someone acting for them. The store operator reviews every request.", 12.0, false));
                WrapPanel takedownFields = new WrapPanel();
                takedownForm.Children.Add(takedownFields);
                TextBox tdName = this.owner.Input("Your name", "", false);
                this.owner.Field(takedownFields, "Your name", tdName, 240.0);
                TextBox tdContact = this.owner.Input("Contact", "", false);
                this.owner.Field(takedownFields, "Email or Discord", tdContact, 240.0);
                TextBox tdProof = this.owner.Input("Proof link", "", false);
                this.owner.Field(takedownFields, "Link proving authorship (optional)", tdProof, 320.0);
                TextBox tdReason = this.owner.Input("Reason", "", true);
                this.owner.Field(takedownForm, "Reason", tdReason, 560.0);
                CheckBox tdConfirm = this.owner.Check("I am this mod's author or authorised to act for them", false);
                takedownForm.Children.Add(tdConfirm);
                this.owner.Bar(takedownForm).Children.Add(this.owner.Btn("Send takedown request", async delegate {
                    await this.owner.Call("store/takedown", Garage.D(new object[] {
                        "mod_id", modId, "name", tdName.Text, "contact", tdContact.Text, "proof", tdProof.Text, "reason", tdReason.Text, "confirm", tdConfirm.IsChecked == true
                    }));
                    // The form is hidden and the user is told only after the Call completes. A
                    // failed call leaves the form open with its entries.
                    takedownForm.Visibility = Visibility.Collapsed;
                    this.owner.status.Text = "Takedown request sent. The store operator will review it.";
                    MessageBox.Show(this.owner, "Takedown request sent. The store operator will review it and contact you.", "Mod store", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }, true));
            }
        }

        /// <summary>
        /// Called by the one-second poll and after queue changes. It rebuilds the Downloads section
        /// from the backend status: the current job, the waiting queue, and recent results.
        /// </summary>
        public async Task RefreshQueue() {
            Dictionary<string, object> s = await this.owner.Call("store/download-status", null);
            // Stops when the window is closing or another page has taken over.
            if (this.mine != this.owner.generation || this.owner.closing) return;
            this.queueList.Children.Clear();
            string state = S(s, "state", "");
            List<Dictionary<string, object>> queue = Rows(s, "queue");
            // The header shows the waiting count, for example "Downloads · 2 waiting", and just
            // "Downloads" when the queue is empty.
            this.queueSection.Header = "Downloads" + (queue.Count > 0 ? " · " + queue.Count + " waiting" : "");
            // Any active state opens the section so the user sees progress; the code never
            // collapses it again.
            if (state != "idle") this.queueSection.IsExpanded = true;
            if (state == "waiting_game") this.queueList.Children.Add(this.owner.Text("Close EVO to install " + S(s, "name", "") + ". Your download is ready.", 13, true));
            if (state == "downloading" || state == "installing") {
                // total is clamped to at least 1 so the percentage never divides by zero. For
                // example, done 3,145,728 of 10,485,760 bytes shows "30% · 3 / 10 MB".
                double total = Math.Max(1, N(s, "total", 0)), done = N(s, "done", 0);
                string line = state == "installing" ? "Installing " + S(s, "name", "") + "…" : "Downloading " + S(s, "name", "") + " · " + (int)(100 * done / total) + "% · " + Math.Round(done / 1048576) + " / " + Math.Round(total / 1048576) + " MB";
                this.queueList.Children.Add(this.owner.Text(line, 13, true));
                // While installing there is no byte count, so the bar is indeterminate.
                this.queueList.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Value = Math.Min(100, 100 * done / total), IsIndeterminate = state == "installing", Height = 5, Margin = new Thickness(0, 6, 0, 8) });
            }
            // shown numbers the waiting rows from 1. It stays at 1 only when the queue is empty,
            // which the final idle check relies on.
            int shown = 1;
            foreach (Dictionary<string, object> q in queue) {
                WrapPanel row = this.owner.Bar(this.queueList);
                row.Children.Add(this.owner.Text((shown++) + ". " + S(q, "name", "") + " · Waiting", 12, false));
                // Each Remove button gets its own QueuedDownload holding that entry's id.
                QueuedDownload waiting = new QueuedDownload { page = this, waitingId = S(q, "id", "") };
                row.Children.Add(this.owner.Btn("Remove", waiting.CancelAsync, false));
            }
            List<Dictionary<string, object>> finished = Rows(s, "finished");
            bool changed = false;
            // Marks finished installs in the cached catalogue, so cards show Installed without
            // fetching the catalogue again; redraws only on a change.
            foreach (Dictionary<string, object> result in finished.Where(IsInstalledDone)) {
                // Finds the catalogue entry with the same id. A result whose mod is not in the
                // cached catalogue is skipped.
                Dictionary<string, object> mod = Rows(this.store, "mods").FirstOrDefault(new ResultMatch { page = this, result = result }.Matches);
                // Writing into the cached dictionary changes the data that DrawMods reads on the
                // next redraw.
                if (mod != null && !B(mod, "installed")) { mod["installed"] = true; changed = true; }
            }
            if (changed) this.draw();
            // Shows the last four results, newest first.
            foreach (Dictionary<string, object> result in finished.AsEnumerable().Reverse().Take(4)) {
                // A done result reads Installed or Downloaded depending on its installed flag; any
                // other state is shown as Failed with the backend's error text.
                TextBlock row = this.owner.Text(S(result, "name", "") + (S(result, "state", "") == "done" ? (B(result, "installed") ? " · Installed" : " · Downloaded") : " · Failed: " + S(result, "error", "")), 12, false);
                if (S(result, "state", "") == "failed") row.Foreground = this.owner.Brush("Warning");
                this.queueList.Children.Add(row);
            }
            // The hint appears only when nothing is active, queued or finished.
            if (state == "idle" && shown == 1 && finished.Count == 0) this.queueList.Children.Add(this.owner.Text("No downloads queued. Choose mods below.", 12, false));
        }

        /// <summary>
        /// Replaces the operator list with the backend's current requests. It is also called after
        /// a request is closed, so the closed label appears.
        /// </summary>
        public async Task LoadRequests() {
            Dictionary<string, object> requests = await this.owner.Call("store/requests", null);
            if (this.mine != this.owner.generation) return;
            this.reviewList.Children.Clear();
            List<Dictionary<string, object>> items = Rows(requests, "items");
            if (items.Count == 0) this.reviewList.Children.Add(this.owner.Text("No requests yet.", 12, false));
            foreach (Dictionary<string, object> request in items) {
                // Any kind other than "takedown" is titled as a submission by name.
                bool takedown = S(request, "kind", "") == "takedown";
                // Only status "open" omits the closed suffix; a missing status also reads as
                // closed.
                StackPanel card = this.owner.Card(this.reviewList, (takedown ? "Takedown: " + S(request, "mod_id", "") : "Submission: " + S(request, "name", "")) + (S(request, "status", "") == "open" ? "" : " (closed)"));
                // created is Unix seconds; "g" is the short date and time in the current culture.
                card.Children.Add(this.owner.Text("From " + S(request, "name", "") + " · " + S(request, "contact", "") + (S(request, "username", "") != "" ? " · account " + S(request, "username", "") : "") + " · " + DateTimeOffset.FromUnixTimeSeconds((long)N(request, "created", 0)).LocalDateTime.ToString("g"), 12, true));
                card.Children.Add(this.owner.Text(S(request, "details", ""), 12, false));
                RequestActions actions = new RequestActions { page = this, link = S(request, "link", ""), requestId = S(request, "id", "") };
                WrapPanel links = this.owner.Bar(card);
                // Only https links get a button; only open requests can be closed.
                if (actions.link.StartsWith("https://")) links.Children.Add(this.owner.Btn("Open link", actions.OpenLink, false));
                if (S(request, "status", "") == "open") links.Children.Add(this.owner.Btn("Mark handled", actions.CloseAsync, false));
            }
        }

        /// <summary>
        /// Only finished results that are both done and installed count. Download-only results
        /// leave the catalogue flag unchanged.
        /// </summary>
        private static bool IsInstalledDone(Dictionary<string, object> r) {
            return Garage.S(r, "state", "") == "done" && Garage.B(r, "installed");
        }

        /// <summary>
        /// Keeps a mod when the kind filter is empty or matches and the joined name, author and
        /// description contain the search text, ignoring case.
        /// </summary>
        public bool MatchesFilter(Dictionary<string, object> m) {
            return (this.kindFilter == "" || Garage.S(m, "kind", "") == this.kindFilter) && (Garage.S(m, "name", "") + " " + Garage.S(m, "author", "") + " " + Garage.S(m, "description", "")).IndexOf(this.search.Text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Binds one queue entry's id to its Remove button.
        /// </summary>
        internal sealed class QueuedDownload {
            public StoreTab page;
            public string waitingId;

            public async Task CancelAsync() {
                await this.page.owner.Call("store/cancel-queued", Garage.D(new object[] {
                    "id", this.waitingId
                }));
                // Redraws the queue right after removal instead of waiting for the poll.
                await this.page.refreshQueue();
            }
        }

        /// <summary>
        /// Carries one finished result so its Matches method can be passed to FirstOrDefault as a
        /// predicate.
        /// </summary>
        internal sealed class ResultMatch {
            public StoreTab page;
            public Dictionary<string, object> result;

            public bool Matches(Dictionary<string, object> m) {
                return Garage.S(m, "id", "") == Garage.S(this.result, "id", "");
            }
        }

        /// <summary>
        /// Binds one request's link and id to its card buttons.
        /// </summary>
        internal sealed class RequestActions {
            public StoreTab page;
            public string link;
            public string requestId;

            public Task OpenLink() {
                this.page.owner.OpenPath(this.link);
                return Task.FromResult<int>(0);
            }

            public async Task CloseAsync() {
                await this.page.owner.Call("store/close", Garage.D(new object[] {
                    "id", this.requestId
                }));
                // Reloads the full list so the closed request's title and buttons update.
                await this.page.loadRequests();
            }
        }
    }
}
