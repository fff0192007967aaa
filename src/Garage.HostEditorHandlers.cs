/*
 * Builds an editor for one server hosting profile in the right-hand panel and handles the hosting
 * buttons around it. The editor copies the profile into a draft dictionary, and every control
 * writes its value back into that draft when it changes or loses focus; the Save button sends the
 * draft to "hosting/save" through Act. The editor opens either from the defaults object in d or
 * from the list's selected item. Start, stop and delete take the id from the current list
 * selection. RefreshHostingState queries "hosting" and "hosting/log" for the selected profile's
 * phase, address, error and log text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class Garage {
    async Task ShowHostEditor(Dictionary<string, object> profile) {
        right.Children.Clear();
        var c = Card(right, S(profile, "id", "") == "" ? "New server" : "Edit server"); var form = Bar(c);
        // Edits replace keys only in this copy, so the dictionary held by the list item keeps its
        // values while the form is edited.
        var draft = new Dictionary<string, object>(profile);
        Action<string, string, int, int> num = (k, l, min, max) => {
            var t = Text(S(draft, k, ""), 150);
            // Integer validates the text on lost focus. If it throws, the box reverts to the last
            // accepted draft value and the message is shown in status. For example, 100 in Player
            // slots (range 1–90) is rejected and the previous number is restored.
            t.LostFocus += (s, e) => { try { draft[k] = Integer(t, l, min, max); } catch (Exception ex) { t.Text = S(draft, k, ""); status.Text = ex.Message; } };
            Field(form, l, t, 150);
        };
        Action<string, string> txt = (k, l) => { var t = Text(S(draft, k, "")); t.TextChanged += (s, e) => draft[k] = t.Text; Field(form, l, t, 320); };
        Action<string, string> chk = (k, l) => { var cb = Check(l, B(draft, k)); cb.Click += (s, e) => draft[k] = cb.IsChecked == true; c.Children.Add(cb); };
        txt("name", "Server name");
        var tracks = Select("Server track", Rows(d, "tracks").Select(x => new Choice(Val(x, "index"), S(x, "label", ""), x)), Val(draft, "track_index")); Field(form, "Track / layout", tracks, 320);
        // A track change takes effect on the server side at once: it calls "hosting/setup" with
        // action "track" and then refreshes, without waiting for Save.
        tracks.SelectionChanged += async (s, e) => { if (tracks.SelectedItem is Choice choice) try { draft["track_index"] = Val((Dictionary<string, object>)choice.Data, "index"); await Refresh(Act("hosting/setup", D("action", "track", "track_index", draft["track_index"]), "Track folders created", false)); } catch (Exception ex) { status.Text = ex.Message; } };
        num("max_players", "Player slots", 1, 90); num("practice_duration", "Session seconds", 60, 604800); num("tcp_port", "Game port TCP + UDP", 1024, 65535); num("http_port", "HTTP status port", 1024, 65535);
        num("tod_hour", "Time · hour", 0, 23); num("tod_minute", "Minute", 0, 59); num("time_mult", "Time speed · 0 freezes clock", 0, 60);
        var options = Obj(Val(d, "options"));
        foreach (var x in new[] { "weather", "weather_behaviour", "grip", "tuning" }) {
            // "CUSTOM" is removed from each option list, so it cannot be picked here.
            var a = x; var cb = Strings(a, Arr(options, a).Where(v => Convert.ToString(v) != "CUSTOM"), Val(draft, a)); Field(form, a.Replace('_', ' '), cb, 240); cb.SelectionChanged += (s, e) => draft[a] = Selected(cb).Value;
        }
        foreach (var a in new[] { "driver_password", "admin_password" }) { var pass = new PasswordBox { Password = S(draft, a, "") }; Field(form, a.Replace('_', ' '), pass, 240); pass.PasswordChanged += (s, e) => draft[a] = pass.Password; }
        chk("no_lobby", "Private · hide from public server browser");
        chk("cycle", "Repeat session"); chk("penalties", "Enable track-cut penalties");
        var cars = Section(c, "Allowed cars"); var carsPanel = (StackPanel)cars.Content;
        var allow = Check("Allow every stock car", B(draft, "allow_kunos")); carsPanel.Children.Add(allow); allow.Click += (s, e) => draft["allow_kunos"] = allow.IsChecked == true;
        // The set starts from the draft's saved cars. Each click rewrites draft["cars"] as a new
        // array built from the set, so repeated ids collapse into one entry.
        var selected = new HashSet<string>(Arr(draft, "cars").Select(Convert.ToString));
        foreach (var row in Rows(d, "cars")) { var id = S(row, "id", ""); var cb = Check(S(row, "label", ""), selected.Contains(id)); carsPanel.Children.Add(cb); cb.Click += (s, e) => { if (cb.IsChecked == true) selected.Add(id); else selected.Remove(id); draft["cars"] = selected.ToArray(); }; }
        c.Children.Add(Text("Private hosting skips public lobby registration. Public hosting registers when Start is pressed. Firewall and router changes are manual.", 12));
        // Clearing focus first makes any focused number box raise LostFocus, which commits its
        // value into the draft before the draft is sent.
        Bar(c).Children.Add(Btn("Save profile", async () => { Keyboard.ClearFocus(); await Act("hosting/save", draft, "Hosting profile saved"); }, true));
        // This task is already complete, so every control above is built synchronously before the
        // method returns.
        await Task.FromResult(0);
    }
    async void HostEditor_Click(object s, RoutedEventArgs e) => await ShowHostEditor(Obj(Val(d, "defaults")));
    async void List_SelectionChanged(object s, SelectionChangedEventArgs e) {
        if (list.SelectedItem is Choice item) await ShowHostEditor(item.Data);
    }
    /// <summary>
    /// Returns null when nothing is selected or the selected item is not a Choice.
    /// </summary>
    Dictionary<string, object> SelectedProfile() => (list.SelectedItem as Choice)?.Data;
    async void Install_Click(object s, RoutedEventArgs e) => await Act("hosting/setup", D("action", "install"), "Steam opened; install the server tool then Refresh", false);
    async void Folder_Click(object s, RoutedEventArgs e) => await Act("hosting/setup", D("action", "folder", "path", folder.Text), "Server folder saved");
    async void ProfileDelete_Click(object s, RoutedEventArgs e) {
        var p = SelectedProfile();
        if (MessageBox.Show(this, "Delete " + S(p, "name", "") + "?", "Delete server profile", MessageBoxButton.YesNo) == MessageBoxResult.Yes) await Act("hosting/delete", D("id", S(p, "id", "")), "Profile deleted");
    }
    async void ServerStart_Click(object s, RoutedEventArgs e) => await Act("hosting/start", D("id", S(SelectedProfile(), "id", "")), "Server is starting…", false);
    async void ServerStop_Click(object s, RoutedEventArgs e) => await Act("hosting/stop", D("id", S(SelectedProfile(), "id", "")), "Server stopped", false);
    async Task RefreshHostingState() {
        var profile = (list.SelectedItem as Choice)?.Data;
        if (profile == null) return;
        // This local d hides the field d within this method.
        var d = await Call("hosting"); var states = Rows(d, "states");
        // When no state row has this profile's id, an empty dictionary from D() is used instead.
        var s = states.FirstOrDefault(x => S(x, "id", "") == S(profile, "id", "")) ?? D();
        state.Text = S(s, "phase", "") + " · " + S(s, "local_address", "") + " " + S(s, "error", "");
        var log = await Call("hosting/log", D("id", S(profile, "id", "")));
        this.log.Text = S(log, "text", "");
    }
}
