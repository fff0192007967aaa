using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

public partial class Garage : Window {
    int detailGeneration;
    Func<Task> refreshBoard;
    TextBlock syncMessage;

    async Task ShowChallengeDetail(Selector list, StackPanel detail, int mine, bool cloud, Dictionary<string, object> account) {
        var selected = list.SelectedItem as Choice;
        if (selected == null) return;
        challengeId = Convert.ToString(selected.Value);
        var local = ++detailGeneration;
        var data = await Call("challenges/detail", D("id", challengeId));
        // Drops the response if another detail load started, or the outer generation changed,
        // while the call was pending; otherwise an older reply could overwrite a newer selection.
        if (mine != generation || local != detailGeneration) return;
        detail.Children.Clear();
        var challenge = Obj(Val(data, "challenge", null));
        var body = Card(detail, S(challenge, "title", ""));
        body.Children.Add(Text(S(challenge, "car_label", "") + " · " + S(challenge, "track", "") + " / " + S(challenge, "layout", ""), 14d, true));
        body.Children.Add(Text(S(challenge, "weather", "") + " · " + S(challenge, "grip", "") + " · " + S(challenge, "hour", "") + ":00 · " + S(challenge, "duration", "") + " min", 12d, false));
        body.Children.Add(Text("Organizer: " + S(challenge, "creator", ""), 12d, false));
        // "ends" is Unix seconds in UTC. For example, 86400 becomes 2 Jan 1970 00:00 UTC, then
        // shown in local time.
        body.Children.Add(Text(N(challenge, "ends", 0d) > 0d ? "Closes: " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(N(challenge, "ends", 0d)).ToLocalTime().ToString("g") : "No closing date", 12d, false));
        body.Children.Add(Text(S(challenge, "description", ""), 14d, false));
        // An event counts as closed only when it has a positive "ends" at or before now. An "ends"
        // of zero means no closing date, so it never closes.
        var closed = N(challenge, "ends", 0d) > 0d && N(challenge, "ends", 0d) <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var actions = Bar(body);
        var drive = Btn(closed ? "Event closed" : "Drive challenge", () => DriveChallenge(challenge), true);
        // Driving needs both an open event and the exact car and layout installed.
        drive.IsEnabled = !closed && B(data, "installed");
        actions.Children.Add(drive);
        if (!B(data, "installed")) body.Children.Add(Text("Install the exact car and layout before driving.", 12d, false));
        if (cloud) {
            var share = S(data, "share_url", "");
            actions.Children.Add(Btn("Copy event link", () => CopyEventLink(share), false));
            actions.Children.Add(Btn("Copy event post", () => CopyEventPost(challenge, share), false));
            if (B(data, "can_close") && !closed) actions.Children.Add(Btn("Close event", () => CloseEvent(challenge), false));
        }
        var boardPanel = new StackPanel();
        body.Children.Add(boardPanel);
        Action<Dictionary<string, object>> drawBoard = board => DrawChallengeBoard(boardPanel, board);
        drawBoard(data);
        body.Children.Add(Text("Client-reported, honor-system times. One best time per account; slower submissions never replace a personal best.", 12d, false));
        // Keeps the refresh tied to this detail's generation, so RefreshShownBoard redraws this
        // board through drawBoard.
        refreshBoard = () => RefreshChallengeBoard(challenge, local, drawBoard);
        actions.Children.Add(Btn("Refresh best times", () => RefreshChallengeBoard(challenge, local, drawBoard), false));
        // Closed events, and signed-out server users, still see the board but get no posting
        // controls.
        if (closed) return;
        if (cloud && !B(account, "signed_in")) {
            body.Children.Add(Text("Sign in to post a personal best.", 13d, false));
            return;
        }
        var results = Select("Matching EVO result", new[] { new Choice("", "Manual entry", null) }.Concat(Rows(data, "results").Select(x => new Choice(S(x, "id", ""), S(x, "time", ""), x))), null);
        Field(body, "Matching EVO result", results, 340d);
        var time = Input("Lap time", "", false);
        Field(body, "Lap time · m:ss.mmm", time, 240d);
        results.SelectionChanged += delegate { FillLapTime(results, time); };
        var attest = Check("I confirm a clean lap with the required car, layout, conditions and rules.", false);
        body.Children.Add(attest);
        body.Children.Add(Btn("Post personal best", () => PostPersonalBest(challenge, results, time, attest, drawBoard), true));
        if (cloud) {
            var auto = Check("Automatically post new matching EVO results", B(Obj(Val(data, "sync", null)), "enabled"));
            body.Children.Add(auto);
            body.Children.Add(Text("Opt in after confirming the rules, then use Drive challenge. Garage posts your best saved result within 30 seconds after the session finishes. It retries after a connection outage while the event is open.", 12d, false));
            syncMessage = Text(S(Obj(Val(data, "sync", null)), "message", "Automatic posting is off."), 12d, false);
            body.Children.Add(syncMessage);
            auto.Click += delegate { ToggleAutoSync(challenge, auto); };
            Bar(body).Children.Add(Btn("Sync best time now", () => SyncBestTime(challenge), false));
        }
    }

    async void ReloadChallenges(Func<Task> load) {
        // Cleared before loading so refresh and sync status never point at panels from the
        // previous list.
        syncMessage = null;
        refreshBoard = null;
        try { await load(); }
        catch (Exception error) { Error(error); }
    }

    async Task RefreshShownBoard() {
        if (refreshBoard != null) await refreshBoard();
    }

    async Task OpenEvent(TextBox link) {
        var result = Obj(Val(await Call("challenges/open-event", D("link", link.Text)), "challenge", null));
        // A missing category falls back to "community".
        challengeId = S(result, "id", ""); challengeCategory = S(result, "category", "community"); await Navigate(current);
    }

    /// <summary>
    /// For a local profile this saves the name; otherwise the same action disconnects.
    /// </summary>
    async Task SaveProfile(Dictionary<string, object> d, TextBox name) { await Act(B(d, "local") ? "challenges/profile" : "challenges/disconnect", D("name", name.Text), "Challenge profile updated", true); }

    async Task ToggleHosting(Dictionary<string, object> hosting, TextBox port) {
        // Ports are limited to 1024–65535.
        await Act(B(hosting, "running") ? "challenges/host-stop" : "challenges/host-start", D("port", Integer(port, "Port", 1024, 65535)), "Hub sharing updated", true);
    }

    async Task ConnectHub(TextBox url, PasswordBox code, TextBox name) {
        await Act("challenges/connect", D("hub", url.Text, "invite", code.Password, "name", name.Text), "Connected to hub", true);
    }

    async Task Cloud(){
        // Clears the selection so an id from the other mode is not reopened.
        challengeId="";
        await Act("challenges/mode", D("mode","cloud"), "Server events selected", true);
    }

    async Task LocalAsync(){
        challengeId="";
        await Act("challenges/mode", D("mode","local"), "Local challenges selected", true);
    }

    async Task OpenAccount() { await Navigate("Account"); }
}
