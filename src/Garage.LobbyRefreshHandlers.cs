/*
 * Runs the garage window's lobby actions: choosing server or lobby driving, opening mods and
 * reloading lobby data. Every reload goes through Refresh, which calls the cached lobby-content
 * endpoint or the live server list, stores the result in lobbyData and passes it to apply. The
 * loading flag keeps one load in flight, and the check of mine against generation drops stale
 * results. PollCapture and PollContent reload only while their flags are set.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public partial class Garage : Window {
    bool loading;
    int mine;
    Button refresh;
    Action<Dictionary<string, object>> apply;
    bool capturing;
    TextBlock progress;
    bool contentChecking;

    async Task DriveByServer() {
        pick["via"] = "server";
        Keyboard.ClearFocus();
        await Navigate("Drive");
    }

    async Task PickLobby(Dictionary<string, object> row, ComboBox joinCar) {
        var choice = Selected(joinCar);
        // An empty value means no allowed installed car is chosen, so this throws before the lobby
        // is stored or the page changes.
        if (Convert.ToString(choice.Value) == "")
            throw new InvalidOperationException("Choose an installed car allowed by this lobby.");
        SelectLobby(row, Convert.ToString(choice.Value));
        Keyboard.ClearFocus();
        await Navigate("Drive");
        status.Text = "Selected " + S(row, "name", "") + ". Enter a password if required, then Join session.";
    }

    async Task OpenMods() {
        await Navigate("Mods");
    }

    async Task Refresh(bool cached, bool recheck) {
        // Overlapping clicks or polls return here instead of starting a second call.
        if (loading || mine != generation) return;
        loading = true;
        if (refresh != null) refresh.IsEnabled = false;
        try {
            var data = await Call(
                cached ? "drive/lobby-content" : "drive/servers",
                D("refresh_content", recheck));
            // Checked again after the await because generation may change while the call runs, so
            // a stale result never reaches lobbyData.
            if (mine != generation) return;
            lobbyData = data;
            apply(data);
        } finally {
            loading = false;
            if (refresh != null) refresh.IsEnabled = true;
        }
    }

    async Task RecheckServers() {
        await Refresh(false, true);
    }

    async Task Capture() {
        await Act("drive/capture", null, "Capturing EVO’s server list…", false);
        // Set only after Act returns, so polls before then do nothing.
        capturing = true;
    }

    async Task PollCapture() {
        if (!capturing) return;
        var state = await Call("drive/status", null);
        if (mine != generation) return;
        progress.Text = S(state, "hint", "") + " " + S(state, "fault", "");
        // Any of these phases ends the capture, so polling stops and the server list reloads once.
        // While another refresh is loading, the capture stays open and the next poll reloads.
        if (!loading && new[] { "idle", "launched", "failed", "cancelled" }.Contains(S(state, "phase", ""))) {
            capturing = false;
            await Refresh(false, false);
        }
    }

    async Task PollContent() {
        if (!contentChecking) return;
        await Refresh(true, false);
    }

    async Task Reload() {
        await Refresh(false, false);
    }
}
