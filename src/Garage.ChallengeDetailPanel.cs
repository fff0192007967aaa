/*
 * Builds and drives the challenge screen of a partial window class: publishing an event, showing
 * one event's details and leaderboard, posting lap times, and managing the hub connection, profile
 * and sharing. Every server exchange goes through Call or Act with a dictionary built by D from
 * alternating key/value pairs. RenderDetail rebuilds the detail pane and stores a refreshBoard
 * closure for later best-time refreshes. Load clears that closure and syncMessage before the next
 * load runs, so controls from an earlier pane are not reused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window
{
    /// <summary>
    /// An empty closing date sends 0, which RenderDetail shows as "No closing date". Any other text
    /// must match yyyy-MM-dd HH:mm exactly. It is read as local time and converted to Unix seconds;
    /// for example, 2024-01-01 00:00 in a UTC+1 zone gives 1704063600. Hour is limited to 0–23 and
    /// duration to 5–180. After the server replies, the new challenge id and category are kept and
    /// the current view is reloaded.
    /// </summary>
    async Task CreateChallenge() { long closes = 0; if (ends.Text.Trim() != "") { DateTime parsed; if (!DateTime.TryParseExact(ends.Text.Trim(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) throw new InvalidOperationException("Use yyyy-MM-dd HH:mm for the closing date."); DateTime local = DateTime.SpecifyKind(parsed, DateTimeKind.Local); closes = (long)(local.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds; } Choice c = Selected(cars), t = Selected(tracks); var r = await Call("challenges/create", D(new object[] { "id", publicationId, "title", title.Text, "car", c.Value, "car_label", c.Label, "track", S(t.Data, "track", ""), "layout", S(t.Data, "layout", ""), "category", Selected(category).Value, "weather", Selected(weather).Value, "grip", Selected(grip).Value, "hour", Integer(hour, "Hour", 0, 23), "duration", Integer(duration, "Duration", 5, 180), "ends", closes, "description", rules.Text })); var ch = Obj(Val(r, "challenge", null)); challengeId = S(ch, "id", ""); challengeCategory = Convert.ToString(Selected(category).Value); await Navigate(current); status.Text = "Event published. Use Copy event post to share it."; }
    /// <summary>
    /// Each call bumps detailGeneration. After the await, the reply is dropped if this counter or
    /// the page generation has moved on, so a slow reply for an earlier selection cannot overwrite
    /// a newer pane.
    /// </summary>
    async Task RenderDetail() { Choice pick = list.SelectedItem as Choice; if (pick == null) return; challengeId = Convert.ToString(pick.Value); int local = ++detailGeneration; var r = await Call("challenges/detail", D(new object[] { "id", challengeId })); if (mine != generation || local != detailGeneration) return; detail.Children.Clear(); var ch = Obj(Val(r, "challenge", null));
        // A zero ends value means no closing date. Otherwise it is Unix seconds, turned into a
        // local time in short general format.
        var panel = Card(detail, S(ch, "title", "")); panel.Children.Add(Text(S(ch, "car_label", "") + " · " + S(ch, "track", "") + " / " + S(ch, "layout", ""), 14, true)); panel.Children.Add(Text(S(ch, "weather", "") + " · " + S(ch, "grip", "") + " · " + S(ch, "hour", "") + ":00 · " + S(ch, "duration", "") + " min", 12, false)); panel.Children.Add(Text("Organizer: " + S(ch, "creator", ""), 12, false)); panel.Children.Add(Text(N(ch, "ends", 0) > 0 ? "Closes: " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(N(ch, "ends", 0)).ToLocalTime().ToString("g") : "No closing date", 12, false)); panel.Children.Add(Text(S(ch, "description", ""), 14, false));
        // An event counts as closed once a nonzero ends value is at or before the current UTC
        // second. Driving needs the event open and the exact content installed.
        bool closed = N(ch, "ends", 0) > 0 && N(ch, "ends", 0) <= DateTimeOffset.UtcNow.ToUnixTimeSeconds(); WrapPanel bar = Bar(panel); Button start = Btn(closed ? "Event closed" : "Drive challenge", async () => { StartChallenge(ch); }, true); start.IsEnabled = !closed && B(r, "installed"); bar.Children.Add(start); if (!B(r, "installed")) panel.Children.Add(Text("Install the exact car and layout before driving.", 12, false));
        // The post and link buttons capture share once, at render time. Close event appears only
        // when the server grants can_close and the event is still open.
        if (cloud) { string share = S(r, "share_url", ""); bar.Children.Add(Btn("Copy event link", async () => Clipboard.SetText(share), false)); bar.Children.Add(Btn("Copy event post", async () => Clipboard.SetText(FormatEvent(ch, share)), false)); if (B(r, "can_close") && !closed) bar.Children.Add(Btn("Close event", async () => await Act("challenges/host-close", D(new object[] { "id", challengeId }), "Event closed", true), false)); }
        // Hidden rows are counted but take no rank, so later visible rows move up. For example,
        // visible, hidden, visible shows ranks 1 and 2 plus "1 hidden time(s)". Unlisted rows keep
        // their rank and get a tag.
        Panel board = new StackPanel(); panel.Children.Add(board); Action<Dictionary<string, object>> drawBoard = delegate(Dictionary<string, object> data) { board.Children.Clear(); List<Dictionary<string, object>> leaderboard = Rows(data, "leaderboard"); int rank = 0, hidden = 0; for (int i = 0; i < leaderboard.Count; i++) { Dictionary<string, object> row = leaderboard[i]; if (S(row, "visibility", "") == "hidden") { ++hidden; continue; } ++rank; board.Children.Add(Text(rank + ". " + S(row, "racer", "") + " · " + S(row, "time", "") + (S(row, "visibility", "") == "unlisted" ? " · unlisted" : ""), 13, false)); } if (hidden > 0) board.Children.Add(Text(hidden + " hidden time(s)", 12, false)); };
        drawBoard(r); panel.Children.Add(Text("Client-reported, honor-system times. One best time per account; slower submissions never replace a personal best.", 12, false));
        // Refetches the detail and redraws only the board, leaving the rest of the pane and its
        // inputs as they are.
        refreshBoard = async () => { var fresh = await Call("challenges/detail", D(new object[] { "id", challengeId })); drawBoard(fresh); };
        bar.Children.Add(Btn("Refresh best times", async () => { if (refreshBoard != null) await refreshBoard(); }, false));
        // The submission form is skipped entirely for closed events. The first choice, "Manual
        // entry", has an empty value, so a manual post sends an empty result_id. Picking a result
        // copies its time into the lap-time box, which can still be edited. Posting throws until
        // the attestation box is ticked.
        if (!closed) { if (cloud && !B(account, "signed_in")) { panel.Children.Add(Text("Sign in to post a personal best.", 13, false)); } else { Choice[] choices = new[] { new Choice("", "Manual entry", null) }; var rows = Rows(r, "results"); var results = Select("Matching EVO result", choices.Concat(rows.Select(x => new Choice(S(x, "id", ""), S(x, "time", ""), x))), null); Field(panel, "Matching EVO result", results, 340); TextBox time = Input("Lap time", "", false); Field(panel, "Lap time · m:ss.mmm", time, 240); results.SelectionChanged += (x, y) => { Choice item = results.SelectedItem as Choice; if (item != null) time.Text = S(item.Data, "time", ""); }; CheckBox attest = Check("I confirm a clean lap with the required car, layout, conditions and rules.", false); panel.Children.Add(attest); panel.Children.Add(Btn("Post personal best", async () => { if (attest.IsChecked != true) throw new InvalidOperationException("Confirm the manual lap first."); await Act("challenges/submit", D(new object[] { "id", challengeId, "result_id", Convert.ToString(Selected(results).Value), "time", time.Text, "attestation", "manual" }), "Personal best updated", true); }, true));
        // When the change fails, the error is shown and the checkbox is flipped back, because the
        // click has already toggled it.
        if (cloud) { CheckBox auto = Check("Automatically post new matching EVO results", B(Obj(Val(r, "sync", null)), "enabled")); panel.Children.Add(auto); panel.Children.Add(Text("Opt in after confirming the rules, then use Drive challenge. Garage posts your best saved result within 30 seconds after the session finishes. It retries after a connection outage while the event is open.", 12, false)); syncMessage = Text(S(Obj(Val(r, "sync", null)), "message", "Automatic posting is off."), 12, false); panel.Children.Add(syncMessage); auto.Click += async (x, y) => { try { await Act("challenges/autosubmit", D(new object[] { "id", challengeId, "enabled", auto.IsChecked == true }), auto.IsChecked == true ? "Automatic posting enabled" : "Automatic posting disabled", false); } catch (Exception e) { Error(e); auto.IsChecked = auto.IsChecked != true; } }; Bar(panel).Children.Add(Btn("Sync best time now", async () => await Act("challenges/sync", D(new object[] { "id", challengeId }), "Best time synchronized", false), false)); } } }
    }
    /// <summary>
    /// Clearing syncMessage and refreshBoard first stops later calls from reaching controls of a
    /// pane that load replaces.
    /// </summary>
    async void Load() { try { syncMessage = null; refreshBoard = null; await load(); } catch (Exception e) { Error(e); } }
    /// <summary>
    /// Does nothing until RenderDetail has set a board closure.
    /// </summary>
    async Task RefreshBoard() { if (refreshBoard != null) await refreshBoard(); }

    /// <summary>
    /// The event is resolved from the pasted link. Its category falls back to "community" when the
    /// reply has none.
    /// </summary>
    async Task OpenShared() { var r = await Call("challenges/open-event", D(new object[] { "link", link.Text })); var ch = Obj(Val(r, "challenge", null)); challengeId = S(ch, "id", ""); challengeCategory = S(ch, "category", "community"); await Navigate(current); }

    /// <summary>
    /// The same button updates the name in local mode and disconnects from the hub otherwise.
    /// </summary>
    async Task SaveProfile() { await Act(B(d, "local") ? "challenges/profile" : "challenges/disconnect", D(new object[] { "name", name.Text }), B(d, "local") ? "Challenge profile updated" : "Disconnected from hub", true); }
    /// <summary>
    /// Stops sharing if the hub is running and starts it otherwise. The port must be 1024–65535
    /// even when stopping.
    /// </summary>
    async Task HostSharing() { await Act(B(hosting, "running") ? "challenges/host-stop" : "challenges/host-start", D(new object[] { "port", Integer(port, "Port", 1024, 65535) }), "Hub sharing updated", true); }
    /// <summary>
    /// The invite code comes from a password box, so it is never shown on screen.
    /// </summary>
    async Task Connect() { await Act("challenges/connect", D(new object[] { "hub", url.Text, "invite", code.Password, "name", this.name.Text }), "Connected to hub", true); }
}
