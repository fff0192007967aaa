using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window {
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

        public Task SetKindFilter(object v) {
            string text = Convert.ToString(v);
            // Only "All" clears the kind filter. Any label other than Tracks or Cars falls through
            // to "other".
            this.kindFilter = ((text == "All") ? "" : (text == "Tracks" ? "track" : (text == "Cars" ? "car" : "other")));
            this.draw();
            return Task.FromResult<int>(0);
        }

        public void OnSearchChanged(object s, TextChangedEventArgs e) {
            this.draw();
        }

        public void DrawMods() {
            // The grid is rebuilt from scratch on every draw. Without this clear, cards would pile
            // up on each keystroke.
            this.grid.Children.Clear();
            List<Dictionary<string, object>> list = Enumerable.ToList<Dictionary<string, object>>(Enumerable.Where<Dictionary<string, object>>(Garage.Rows(this.store, "mods"), delegate(Dictionary<string, object> m) {
                // An empty search box matches every mod, because IndexOf with an empty string
                // returns 0.
                return (this.kindFilter == "" || Garage.S(m, "kind", "") == this.kindFilter) && (Garage.S(m, "name", "") + " " + Garage.S(m, "author", "") + " " + Garage.S(m, "description", "")).IndexOf(this.search.Text, StringComparison.OrdinalIgnoreCase) >= 0;
            }));
            // The placeholder is the only child when nothing matches.
            if (list.Count == 0) {
                this.grid.Children.Add(this.empty);
            }
            List<Dictionary<string, object>>.Enumerator enumerator = list.GetEnumerator();
            while (enumerator.MoveNext()) {
                Dictionary<string, object> mod = enumerator.Current;
                StackPanel panel = new StackPanel {
                    Width = 300.0,
                    Margin = new Thickness(0.0, 0.0, 10.0, 0.0)
                };
                this.grid.Children.Add(panel);
                StackPanel stackPanel = this.owner.Card(panel, Garage.S(mod, "name", ""));
                // Any kind other than car or other is labelled Track.
                stackPanel.Children.Add(this.owner.Text(((Garage.S(mod, "kind", "") == "car") ? "Car" : ((Garage.S(mod, "kind", "") == "other") ? "Other" : "Track")) + " · by " + Garage.S(mod, "author", "") + (Garage.B(mod, "installed") ? " · Installed" : ""), 12.0, true));
                TextBlock textBlock = this.owner.Text(Garage.S(mod, "description", ""), 12.0, false);
                textBlock.TextWrapping = TextWrapping.Wrap;
                textBlock.MaxHeight = 56.0;
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                textBlock.ToolTip = Garage.S(mod, "description", "");
                stackPanel.Children.Add(textBlock);
                // These locals are declared inside the loop, so each card's handlers capture their
                // own mod's page and id.
                string path = Garage.S(mod, "page", "");
                string modId = Garage.S(mod, "id", "");
                WrapPanel wrapPanel = this.owner.Bar(stackPanel);
                wrapPanel.Orientation = Orientation.Horizontal;
                Dictionary<string, object> dictionary = Garage.Obj(Garage.Val(mod, "download", null));
                // The download button appears only when the download entry has a non-empty key.
                bool flag = Garage.S(dictionary, "key", "") != "";
                if (flag) {
                    wrapPanel.Children.Add(this.owner.Btn(string.Concat(new object[] {
                        Garage.B(mod, "installed") ? "Reinstall" : "Download and install", " (", Math.Max(1.0, Math.Round(Garage.N(dictionary, "bytes", 0.0) / 1048576.0)), " MB)"
                    }), async delegate {
                        Dictionary<string, object> result = await this.owner.Call("plugins", null);
                        // The game must not be running when the install starts. This is checked
                        // again on every click, not when the card is drawn.
                        if (Garage.B(result, "running")) {
                            throw new InvalidOperationException("Close EVO before installing mods.");
                        }
                        // Only a reinstall asks for confirmation. A first install goes straight to
                        // the download.
                        if (!Garage.B(mod, "installed") || MessageBox.Show(this.owner, "Replace the installed files for " + Garage.S(mod, "name", "") + "?", "Reinstall mod", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                            await this.owner.Call("store/download", Garage.D(new object[] {
                                "id", modId, "install", true, "overwrite", Garage.B(mod, "installed")
                            }));
                            this.owner.status.Text = Garage.S(mod, "name", "") + " added to downloads";
                            await this.refreshQueue();
                        }
                    }, true));
                }
                // Only https links get an author-page button. The "not published" note appears
                // only when there is also no download button. With a download key and no https
                // link, neither appears.
                if (path.StartsWith("https://")) {
                    wrapPanel.Children.Add(this.owner.Btn("Open author's page", delegate {
                        this.owner.OpenPath(path);
                        return Task.FromResult<int>(0);
                    }, false));
                } else if (!flag) {
                    wrapPanel.Children.Add(this.owner.Text("Original download page not published yet.", 12.0, false));
                }
                StackPanel takedownForm = new StackPanel {
                    Visibility = Visibility.Collapsed
                };
                wrapPanel.Children.Add(this.owner.Btn("Request takedown", delegate {
                    takedownForm.Visibility = ((takedownForm.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible);
                    return Task.FromResult<int>(0);
                }, false));
                stackPanel.Children.Add(takedownForm);
                takedownForm.Children.Add(this.owner.Text("For the mod's author or someone acting for them. The store operator reviews every request.", 12.0, false));
                WrapPanel wrapPanel2 = new WrapPanel();
                takedownForm.Children.Add(wrapPanel2);
                TextBox tdName = this.owner.Input("Your name", "", false);
                this.owner.Field(wrapPanel2, "Your name", tdName, 240.0);
                TextBox tdContact = this.owner.Input("Contact", "", false);
                this.owner.Field(wrapPanel2, "Email or Discord", tdContact, 240.0);
                TextBox tdProof = this.owner.Input("Proof link", "", false);
                this.owner.Field(wrapPanel2, "Link proving authorship (optional)", tdProof, 320.0);
                TextBox tdReason = this.owner.Input("Reason", "", true);
                this.owner.Field(takedownForm, "Reason", tdReason, 560.0);
                CheckBox tdConfirm = this.owner.Check("I am this mod's author or authorised to act for them", false);
                takedownForm.Children.Add(tdConfirm);
                this.owner.Bar(takedownForm).Children.Add(this.owner.Btn("Send takedown request", async delegate {
                    await this.owner.Call("store/takedown", Garage.D(new object[] {
                        "mod_id", modId, "name", tdName.Text, "contact", tdContact.Text, "proof", tdProof.Text, "reason", tdReason.Text, "confirm", tdConfirm.IsChecked == true
                    }));
                    // The form closes only after the request returns. If the call throws, the
                    // typed input stays visible.
                    takedownForm.Visibility = Visibility.Collapsed;
                    this.owner.status.Text = "Takedown request sent. The store operator will review it.";
                    MessageBox.Show(this.owner, "Takedown request sent. The store operator will review it and contact you.", "Mod store", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }, true));
            }
        }

        private static bool IsInstalledDone(Dictionary<string, object> r) {
            // A row counts only when its state is done and its installed flag is also set.
            return Garage.S(r, "state", "") == "done" && Garage.B(r, "installed");
        }

        public bool MatchesFilter(Dictionary<string, object> m) {
            return (this.kindFilter == "" || Garage.S(m, "kind", "") == this.kindFilter) && (Garage.S(m, "name", "") + " " + Garage.S(m, "author", "") + " " + Garage.S(m, "description", "")).IndexOf(this.search.Text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal sealed class QueuedDownload {
            public StoreTab page;
            public string waitingId;

            public async Task CancelAsync() {
                // The queue is refreshed only after the cancel call completes, so the list
                // reflects the server's result.
                await this.page.owner.Call("store/cancel-queued", Garage.D(new object[] {
                    "id", this.waitingId
                }));
                await this.page.refreshQueue();
            }
        }

        internal sealed class ResultMatch {
            public StoreTab page;
            public Dictionary<string, object> result;

            public bool Matches(Dictionary<string, object> m) {
                return Garage.S(m, "id", "") == Garage.S(this.result, "id", "");
            }
        }

        internal sealed class RequestActions {
            public StoreTab page;
            public string link;
            public string requestId;

            public Task OpenLink() {
                this.page.owner.OpenPath(this.link);
                return Task.FromResult<int>(0);
            }

            public async Task CloseAsync() {
                // The requests are reloaded after closing so the closed entry drops out of the
                // list.
                await this.page.owner.Call("store/close", Garage.D(new object[] {
                    "id", this.requestId
                }));
                await this.page.loadRequests();
            }
        }
    }
}
