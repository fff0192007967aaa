/*
 * Builds the Garage window's time attack challenges page from one "challenges" call. The page has
 * a mode switch (server events or local/private hub), a form for publishing an event, a searchable
 * event list and a detail pane with best times and lap posting. After each await, the captured
 * navigation generation and detailGeneration are checked, so results from a stale page or an older
 * selection are dropped. challengeId and challengeCategory keep the selection across
 * Navigate(current) re-renders. refreshBoard and syncMessage point at whichever event detail is on
 * screen. The 30-interval poll and the reload wrapper use them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

public partial class Garage : Window {
    /// <summary>
    /// Incremented at the start of every detail load; a load that finishes after a newer one has
    /// started no longer matches and draws nothing.
    /// </summary>
    int detailGeneration;
    /// <summary>
    /// Refresh action of the event detail on screen; null while no detail is drawn, so
    /// RefreshShownBoard does nothing.
    /// </summary>
    Func<Task> refreshBoard;
    /// <summary>
    /// Automatic-posting status line of the shown detail; reset to null before each detail load.
    /// </summary>
    TextBlock syncMessage;

    async Task ChallengesPage(int mine) {
        var d = await Call("challenges", null);
        // A newer navigation started while the events were loading, so nothing is built for this page.
        if (mine != generation) return;
        // Any mode other than "cloud", including a missing one, renders the local/private hub
        // section.
        var cloud = S(d, "mode", "") == "cloud"; var account = Obj(Val(d, "account", null));
        PageTitle("Time attack challenges", "Publish an event, share its link and compete on one leaderboard.");
        var modes = Bar(page); modes.Children.Add(Btn("Server events", Cloud, cloud)); modes.Children.Add(Btn("Local / private hub", LocalAsync, !cloud));
        if (cloud) {
            var a = Card(page, B(account, "signed_in") ? "Signed in as " + S(account, "username", "") : "Server events · sign in to participate");
            a.Children.Add(Text("Events and best times stay on the account server. Your PC does not host the leaderboard.", 13, false)); a.Children.Add(Text(S(account, "url", ""), 12, false));
            Bar(a).Children.Add(Btn(B(account, "signed_in") ? "Manage account" : "Sign in / create account", OpenAccount, !B(account, "signed_in")));
            var open = Bar(a); var link = Input("Event link or ID", "", false); Field(open, "Open event link or ID", link, 500); open.Children.Add(Btn("Open event", () => OpenEvent(link), true));
        } else {
            // The "local" flag picks the section title; otherwise the page is connected to a
            // private hub named by "hub".
            var c = (StackPanel)Section(page, B(d, "local") ? "Local challenges · optional sharing" : "Private hub · " + S(d, "hub", "")).Content;
            var hosting = Obj(Val(d, "hosting", null)); var name = Input("Display name", S(d, "name", ""), false); Field(c, "Display name", name, 350);
            // One button saves the name when local and disconnects from the hub otherwise;
            // SaveProfile picks its endpoint from the same flag.
            var bar = Bar(c); bar.Children.Add(Btn(B(d, "local") ? "Save name" : "Disconnect", () => SaveProfile(d, name), false));
            if (B(d, "local")) {
                // Defaults to 8765 when hosting has no port; the 1024–65535 range is only checked
                // when the button is clicked.
                var port = Input("Hub port", S(hosting, "port", "8765"), false); Field(c, "Sharing port", port, 240);
                bar.Children.Add(Btn(B(hosting, "running") ? "Stop sharing" : "Start sharing hub", () => ToggleHosting(hosting, port), true));
                if (B(hosting, "running")) {
                    // Read-only so friends' address and invite code can be copied but not edited.
                    var lan = Input("Share hub address", S(hosting, "lan_url", ""), false); lan.IsReadOnly = true; Field(c, "Friends use this address", lan, 520);
                    var invite = Input("Hub invite code", S(hosting, "invite", ""), false); invite.IsReadOnly = true; Field(c, "Invite code", invite, 520);
                }
                var url = Input("Remote hub address", "", false); var code = new PasswordBox(); Field(c, "Connect to another hub", url, 450); Field(c, "Invite code", code, 350);
                Bar(c).Children.Add(Btn("Connect", () => ConnectHub(url, code, name), true));
            }
            c.Children.Add(Text("Local sharing requires Garage to stay open. Server events run on the remote account server instead.", 12, false));
        }
        if (S(d, "error_detail", "") != "") page.Children.Add(Text(S(d, "error_detail", ""), 14, false));
        var form = (StackPanel)Section(page, "+ Publish a time attack event").Content;
        var fields = Bar(form); form.Children.Add(Text("Choose the exact car, layout and conditions. Published rules stay fixed for all competitors.", 13, false));
        // Made once per render, so repeated publish clicks from this form send the same id.
        var publicationId = Guid.NewGuid().ToString("N"); var title = Input("Event title", "", false); Field(fields, "Title", title, 340);
        // Publish reads the "track" and "layout" keys from the chosen track's Data, so each track
        // row must carry both.
        var cars = Select("Challenge car", Rows(d, "cars").Select(ToLabelChoice), null); Field(fields, "Car / mechanical preset", cars, 340);
        var tracks = Select("Challenge track", Rows(d, "tracks").Select(ToIndexChoice), null); Field(fields, "Track / layout", tracks, 340);
        // The official section is offered only when the response grants can_official.
        var category = Strings("Challenge section", B(d, "can_official") ? new object[] { "community", "official" } : new object[] { "community" }, null); Field(fields, "Section", category, 240);
        var weather = Strings("Challenge weather", Arr(d, "weather"), null); Field(fields, "Weather", weather, 240);
        var grip = Strings("Challenge grip", new object[] { "OPTIMUM", "FAST", "GREEN" }, null); Field(fields, "Grip", grip, 240);
        // Defaults 13 and 30; Publish bounds them to hours 0–23 and minutes 5–180.
        var hour = Input("Challenge start hour", "13", false); Field(fields, "Start hour", hour, 240);
        var duration = Input("Challenge session minutes", "30", false); Field(fields, "Session minutes", duration, 240);
        // Parsed in Publish as local time in exactly this format; left blank the event never
        // closes.
        var ends = Input("Closing date", "", false); Field(fields, "Closes · optional local yyyy-MM-dd HH:mm", ends, 330);
        var rules = Input("Event rules", "", true); Field(form, "Rules / setup restrictions", rules, 680);
        var publish = Btn("Publish event", () => Publish(publicationId, title, cars, tracks, category, weather, grip, hour, duration, ends, rules), true);
        // Local and hub publishing is always open; server publishing needs a signed-in account.
        publish.IsEnabled = !cloud || B(account, "signed_in"); Bar(form).Children.Add(publish);
        if (!publish.IsEnabled) form.Children.Add(Text("Sign in to publish to the server.", 12, false));
        // challengeCategory highlights one board button and filters the list below through
        // IsChallengeInCategory.
        var boards = Bar(page); boards.Children.Add(Btn("Official", Official, challengeCategory == "official")); boards.Children.Add(Btn("Community", Community, challengeCategory == "community"));
        page.Children.Add(Text("Official events are curated by Garage operators. Community events are published by players. These are independent competitions.", 12, false));
        var v = new ChallengesView { owner = this, mine = mine, list = new ListBox { MinHeight = 180, MaxHeight = 520 }, search = Input("Search events", "", false) };
        var left = new StackPanel(); var detail = new StackPanel(); detail.Children.Add(Text("Select an event to see its rules and best times.", 13, false));
        page.Children.Add(Split(left, detail, 350)); left.Children.Add(v.search); left.Children.Add(v.list);
        v.entries = Rows(d, "challenges").Where(IsChallengeInCategory).Select(ToChallengeChoice).ToList();
        // On the server, an event opened by link that the list lacks is fetched and put first so it
        // can be selected; a failure only sets the status line.
        if (cloud && challengeId != "" && !v.entries.Any(IsSelectedChallenge)) { try { var one = await Call("challenges/detail", D("id", challengeId)); if (mine != generation) return; v.entries.Insert(0, ToChallengeChoice(Obj(Val(one, "challenge", null)))); } catch (Exception ex) { Error(ex); } }
        v.draw = v.FilterList; v.search.TextChanged += v.OnSearchChanged; v.draw();
        // Counted after a possible link insert, so an event opened by link suppresses the empty
        // message.
        if (v.entries.Count == 0) left.Children.Add(Text("No " + challengeCategory + " events yet. Publish one above.", 12, false));
        // Every selection runs through ReloadChallenges, which clears the previous refreshBoard
        // and syncMessage and reports any exception.
        v.list.SelectionChanged += delegate { ReloadChallenges(() => ShowChallengeDetail(v, v.list, detail, mine, cloud, account)); };
        // Setting SelectedItem loads the detail: the event last shown, else the first one.
        v.list.SelectedItem = v.entries.FirstOrDefault(IsCurrentChallenge) ?? v.entries.FirstOrDefault();
        // Poll is given RefreshShownBoard with 30, which stays a no-op until a detail has set
        // refreshBoard.
        if (cloud) Poll(RefreshShownBoard, 30);
    }

    /// <summary>
    /// Loads the selected event, draws its card, board and actions, then adds posting controls only
    /// for open events a user may post to.
    /// </summary>
    async Task ShowChallengeDetail(ChallengesView view, Selector list, StackPanel detail, int mine, bool cloud, Dictionary<string, object> account) {
        var selected = list.SelectedItem as Choice;
        if (selected == null) return;
        // Stored before the load so a later re-render of the page selects this event again.
        challengeId = Convert.ToString(selected.Value);
        var local = ++detailGeneration;
        var data = await Call("challenges/detail", D("id", challengeId));
        // A navigation or newer selection during the load leaves the old detail on screen
        // untouched.
        if (mine != generation || local != detailGeneration) return;
        // Cleared only once fresh data has arrived, so the previous detail stays visible while
        // loading.
        detail.Children.Clear();
        var challenge = Obj(Val(data, "challenge", null));
        var e = new ChallengesView.EventDetail { page = view, local = local, c = challenge };
        var body = Card(detail, S(challenge, "title", ""));
        body.Children.Add(Text(S(challenge, "car_label", "") + " · " + S(challenge, "track", "") + " / " + S(challenge, "layout", ""), 14d, true));
        body.Children.Add(Text(S(challenge, "weather", "") + " · " + S(challenge, "grip", "") + " · " + S(challenge, "hour", "") + ":00 · " + S(challenge, "duration", "") + " min", 12d, false));
        body.Children.Add(Text("Organizer: " + S(challenge, "creator", ""), 12d, false));
        // ends is Unix seconds in UTC, 0 or missing meaning no closing date; for example 86400 is
        // shown as 2 Jan 1970 00:00 UTC converted to local time.
        body.Children.Add(Text(N(challenge, "ends", 0d) > 0d ? "Closes: " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(N(challenge, "ends", 0d)).ToLocalTime().ToString("g") : "No closing date", 12d, false));
        body.Children.Add(Text(S(challenge, "description", ""), 14d, false));
        // An event whose ends equals the current second already counts as closed.
        var closed = N(challenge, "ends", 0d) > 0d && N(challenge, "ends", 0d) <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var actions = Bar(body);
        var drive = Btn(closed ? "Event closed" : "Drive challenge", e.LaunchAsync, true);
        // Driving needs both an open event and the exact car and layout installed.
        drive.IsEnabled = !closed && B(data, "installed");
        actions.Children.Add(drive);
        if (!B(data, "installed")) body.Children.Add(Text("Install the exact car and layout before driving.", 12d, false));
        if (cloud) {
            var share = new ChallengesView.ShareLinks { detail = e, page = view, share = S(data, "share_url", "") };
            actions.Children.Add(Btn("Copy event link", share.CopyLink, false));
            actions.Children.Add(Btn("Copy event post", share.CopyPost, false));
            // Closing is offered only on the server, only with can_close and only while the event
            // is open.
            if (B(data, "can_close") && !closed) actions.Children.Add(Btn("Close event", e.CloseAsync, false));
        }
        var boardPanel = e.boardPanel = new StackPanel();
        body.Children.Add(boardPanel);
        // Kept on the detail object so later refreshes redraw this same panel; the first draw
        // reuses the detail response.
        Action<Dictionary<string, object>> drawBoard = e.drawBoard = e.DrawBoard;
        drawBoard(data);
        body.Children.Add(Text("Client-reported, honor-system times. One best time per account; slower submissions never replace a personal best.", 12d, false));
        // Set only after the board exists, so the poll refreshes this event and not the previous
        // one.
        refreshBoard = e.RefreshEventBoard;
        actions.Children.Add(Btn("Refresh best times", e.RefreshAsync, false));
        // Closed events and signed-out server users stop here with the board and refresh button
        // but no posting controls.
        if (closed) return;
        if (cloud && !B(account, "signed_in")) {
            body.Children.Add(Text("Sign in to post a personal best.", 13d, false));
            return;
        }
        // "Manual entry" has an empty id and comes first; each result row becomes a choice
        // labelled by its time and carrying the row as Data.
        var results = e.results = Select("Matching EVO result", new[] { new Choice("", "Manual entry", null) }.Concat(Rows(data, "results").Select(x => new Choice(S(x, "id", ""), S(x, "time", ""), x))), null);
        Field(body, "Matching EVO result", results, 340d);
        var time = e.time = Input("Lap time", "", false);
        Field(body, "Lap time · m:ss.mmm", time, 240d);
        results.SelectionChanged += e.OnResultChanged;
        var attest = e.attest = Check("I confirm a clean lap with the required car, layout, conditions and rules.", false);
        body.Children.Add(attest);
        body.Children.Add(Btn("Post personal best", e.SubmitAsync, true));
        if (cloud) {
            // Starts checked when the detail response reports sync enabled.
            var auto = Check("Automatically post new matching EVO results", B(Obj(Val(data, "sync", null)), "enabled"));
            body.Children.Add(auto);
            body.Children.Add(Text("Opt in after confirming the rules, then use Drive challenge. Garage posts your best saved result within 30 seconds after the session finishes. It retries after a connection outage while the event is open.", 12d, false));
            // Falls back to "Automatic posting is off." when the response has no sync message.
            syncMessage = Text(S(Obj(Val(data, "sync", null)), "message", "Automatic posting is off."), 12d, false);
            body.Children.Add(syncMessage);
            auto.Click += new ChallengesView.AutoSync { detail = e, page = view, auto = auto }.OnClick;
            Bar(body).Children.Add(Btn("Sync best time now", e.SyncAsync, false));
        }
    }

    /// <summary>
    /// async void so the SelectionChanged delegate can start it; since nobody awaits it, failures
    /// are caught here and passed to Error.
    /// </summary>
    async void ReloadChallenges(Func<Task> load) {
        syncMessage = null;
        // Cleared before loading so the poll cannot refresh the previous event while the next one
        // loads.
        refreshBoard = null;
        try { await load(); }
        catch (Exception error) { Error(error); }
    }

    async Task RefreshShownBoard() {
        if (refreshBoard != null) await refreshBoard();
    }

    async Task OpenEvent(TextBox link) {
        // The server resolves the link or ID; the returned id and category, defaulting to
        // community, decide what the re-rendered page selects.
        var result = Obj(Val(await Call("challenges/open-event", D("link", link.Text)), "challenge", null));
        challengeId = S(result, "id", ""); challengeCategory = S(result, "category", "community"); await Navigate(current);
    }

    async Task SaveProfile(Dictionary<string, object> d, TextBox name) { await Act(B(d, "local") ? "challenges/profile" : "challenges/disconnect", D("name", name.Text), B(d, "local") ? "Challenge profile updated" : "Disconnected from hub", true); }

    async Task ToggleHosting(Dictionary<string, object> hosting, TextBox port) {
        // Stops hosting when running, otherwise starts it on the typed port bounded to 1024–65535.
        await Act(B(hosting, "running") ? "challenges/host-stop" : "challenges/host-start", D("port", Integer(port, "Port", 1024, 65535)), "Hub sharing updated", true);
    }

    async Task ConnectHub(TextBox url, PasswordBox code, TextBox name) {
        await Act("challenges/connect", D("hub", url.Text, "invite", code.Password, "name", name.Text), "Connected to hub", true);
    }

    async Task Cloud(){
        // Cleared so a selection from the other mode is not carried into this one.
        challengeId="";
        await Act("challenges/mode", D("mode","cloud"), "Server events selected", true);
    }

    async Task LocalAsync(){
        challengeId="";
        await Act("challenges/mode", D("mode","local"), "Local challenges selected", true);
    }

    async Task OpenAccount() { await Navigate("Account"); }

 /// <summary>
 /// Switching boards clears the selection, so the first event of the new board is shown.
 /// </summary>
 async Task Official(){challengeCategory="official";challengeId="";await Navigate(current);}
 async Task Community(){challengeCategory="community";challengeId="";await Navigate(current);}

/// <summary>
/// Converts the form into a challenges/create request, then re-renders with the new event selected
/// on its board.
/// </summary>
private async Task Publish(string publicationId, TextBox title, ComboBox cars, ComboBox tracks, ComboBox category, ComboBox weather, ComboBox grip, TextBox hour, TextBox duration, TextBox ends, TextBox rules){
 long endsAt=0;
 // A blank closing date keeps endsAt at 0, which the detail shows as no closing date.
 if(ends.Text.Trim()!=""){
  DateTime parsed;
  // Exact pattern with invariant culture; any other text throws before anything is sent.
  if(!DateTime.TryParseExact(ends.Text.Trim(),"yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed)) throw new InvalidOperationException("Use yyyy-MM-dd HH:mm for the closing date.");
  // The typed time is local; for example in a UTC+2 zone 14:00 becomes 12:00 UTC before seconds
  // since 1970 are counted.
  endsAt=(long)(DateTime.SpecifyKind(parsed,DateTimeKind.Local).ToUniversalTime()-new DateTime(1970,1,1)).TotalSeconds;
 }
 var car=Selected(cars); var track=Selected(tracks);
 // The same publicationId is sent on each click from one rendered form; hour and duration are
 // bounded to 0–23 and 5–180 while the arguments are built, before the call.
 var result=await Call("challenges/create",D("id",publicationId,"title",title.Text,"car",car.Value,"car_label",car.Label,"track",S(track.Data,"track",""),"layout",S(track.Data,"layout",""),"category",Selected(category).Value,"weather",Selected(weather).Value,"grip",Selected(grip).Value,"hour",Integer(hour,"Hour",0,23),"duration",Integer(duration,"Duration",5,180),"ends",endsAt,"description",rules.Text));
 // Selecting the new id and its category makes the re-render open the published event.
 challengeId=S(Obj(Val(result,"challenge",null)),"id","");
 challengeCategory=Convert.ToString(Selected(category).Value);
 await Navigate(current);
 // Written only after Navigate completes.
 status.Text="Event published. Use Copy event post to share it.";
}
}
