/*
 * Runs the challenges page of the Garage window: a searchable list of events and, for one event, a
 * detail view with a leaderboard, result submission, share text and automatic posting. Server work
 * goes through the owner's Call or Act, always passing the event id taken from the dictionary c.
 * After a submit, sync or auto-sync change, RefreshEventBoard reloads the leaderboard. The nested
 * classes reach the owner window through page, where they find its status text and generation
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window
{
    private sealed partial class ChallengesView
    {
        public Garage owner;
        public int mine;
        public ListBox list;
        public List<Choice> entries;
        public TextBox search;
        public Action draw;

        /// <summary>
        /// Matches the search text anywhere in Label, ignoring case. An empty search box matches
        /// every entry, because IndexOf with an empty string returns 0.
        /// </summary>
        public void FilterList() => list.ItemsSource = entries.Where(x => x.Label.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        /// <summary>
        /// Redraws through the draw delegate rather than calling FilterList directly, so whatever
        /// draw does also runs on each keystroke.
        /// </summary>
        public void OnSearchChanged(object s, TextChangedEventArgs e) => draw();
        /// <summary>
        /// A missing id or time becomes an empty string, and the full dictionary stays with the
        /// Choice.
        /// </summary>
        static Choice ToChoice(Dictionary<string, object> x) => new Choice(S(x, "id", ""), S(x, "time", ""), x);

        internal sealed class EventDetail
        {
            public ChallengesView page;
            public int local;
            public Dictionary<string, object> c;
            public StackPanel boardPanel;
            public Action<Dictionary<string, object>> drawBoard;
            public ComboBox results;
            public TextBox time;
            public CheckBox attest;

            public async Task LaunchAsync() => await page.owner.Act("challenges/launch", D("id", S(c, "id", "")), "Starting event session…", false);
            public async Task CloseAsync()
            {
                // Only an explicit Yes goes on to close the event.
                if (MessageBox.Show(page.owner, "Close this event and stop accepting times? The leaderboard will remain available.", "Close event", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                await page.owner.Act("challenges/close", D("id", S(c, "id", "")), "Event closed", true);
            }
            public void DrawBoard(Dictionary<string, object> data)
            {
                boardPanel.Children.Clear();
                // Each leaderboard row is reshaped by Rank into the five columns passed to Table
                // below.
                var rows = Rows(data, "leaderboard").Select(x => Rank(x)).ToList();
                if (rows.Count == 0) { boardPanel.Children.Add(page.owner.Text("No times posted yet. Set the first personal best.", 13, false)); return; }
                page.owner.Table(boardPanel, rows, new[] { "rank", "driver", "lap", "gap", "source" });
            }
            /// <summary>
            /// mine and local record the page and event generations when the view was built. If
            /// either counter moved during the await, the user has left this view, so the stale
            /// answer is dropped. syncMessage may be absent, so it is checked before use.
            /// </summary>
            public async Task RefreshEventBoard()
            { var d = await page.owner.Call("challenges/detail", D("id", S(c, "id", ""))); if (page.mine != page.owner.generation || local != page.owner.detailGeneration) return; drawBoard(d); if (page.owner.syncMessage != null) page.owner.syncMessage.Text = S(Obj(Val(d, "sync", null)), "message", "Automatic posting is off."); }
            public async Task RefreshAsync() => await RefreshEventBoard();
            /// <summary>
            /// Picking a result fills the time box with that result's stored time, and the user can
            /// still edit it.
            /// </summary>
            public void OnResultChanged(object s, SelectionChangedEventArgs e) => time.Text = S(Selected(results).Data, "time", "");
            public async Task SubmitAsync()
            {
                // IsChecked is nullable, so attest is sent as true only when the box is actually
                // ticked.
                var result = await page.owner.Call("challenges/submit", D("id", S(c, "id", ""), "result", Selected(results).Value, "time", time.Text, "attest", attest.IsChecked == true));
                await RefreshEventBoard();
                page.owner.status.Text = B(result, "improved") ? "New personal best posted" : "An equal or faster best time is already saved";
            }
            public async Task SyncAsync()
            {
                var result = await page.owner.Call("challenges/sync", null);
                await RefreshEventBoard();
                page.owner.status.Text = S(result, "message", "");
            }
            /// <summary>
            /// The gap is in milliseconds. For example, 1234 becomes "+1.234" and 0 becomes
            /// "+0.000".
            /// </summary>
            static Dictionary<string, object> Rank(Dictionary<string, object> x) => D("rank", Val(x, "rank", null), "driver", S(x, "name", ""), "lap", Lap(N(x, "ms", 0)), "gap", "+" + (N(x, "gap", 0) / 1000.0).ToString("0.000"), "source", S(x, "evidence", ""));
        }

        internal sealed class ShareLinks
        {
            public EventDetail detail;
            public ChallengesView page;
            public string share;

            /// <summary>
            /// Returns a finished task so the synchronous copy fits a Task-returning signature.
            /// </summary>
            public Task CopyLink() { Clipboard.SetText(share); page.owner.status.Text = "Event link copied"; return Task.FromResult(0); }
            /// <summary>
            /// hour is followed by ":00", so a value of 14 is shown as "14:00".
            /// </summary>
            public Task CopyPost() { Clipboard.SetText(S(detail.c, "title", "") + "\n" + S(detail.c, "car_label", "") + " · " + S(detail.c, "track", "") + " / " + S(detail.c, "layout", "") + "\n" + S(detail.c, "weather", "") + " · " + S(detail.c, "grip", "") + " · " + S(detail.c, "hour", "") + ":00\n" + S(detail.c, "description", "") + "\nCompete and view best times: " + share); page.owner.status.Text = "Event post copied"; return Task.FromResult(0); }
        }

        internal sealed class AutoSync
        {
            public EventDetail detail;
            public ChallengesView page;
            public CheckBox auto;

            /// <summary>
            /// On failure, the checkbox is flipped back to its state before the click, so it does
            /// not show a setting the server rejected.
            /// </summary>
            public async void OnClick(object s, RoutedEventArgs e)
            {
                try
                {
                    await page.owner.Call("challenges/auto-sync", D("id", S(detail.c, "id", ""), "enabled", auto.IsChecked == true, "attest", detail.attest.IsChecked == true));
                    await detail.RefreshEventBoard();
                }
                catch (Exception ex) { auto.IsChecked = !(auto.IsChecked == true); page.owner.Error(ex); }
            }
        }
    }
}
