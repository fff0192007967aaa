/*
 * Builds the multiplayer server browser. AddMultiplayer fetches the lobby list and passes it to
 * AddLobbiesBody, but only if no newer page has started in the meantime. AddLobbiesBody lays out
 * search, track, car, sort and toggle filters above a server table and a detail panel. Two
 * closures share the page state. draw copies every control into the persisted lobby fields,
 * filters and sorts the rows, restores the previous selection, then calls details. details
 * rebuilds the panel for the selected server, showing its missing content and a join-car picker.
 * The updatingFilters flag stops control events from drawing until setup or a filter reset has
 * finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

public partial class Garage
{
    /// <summary>
    /// Rows come from the response's "rows" and installed cars from its "cars". mine is the
    /// generation that was current when the fetch began, and it is checked again before
    /// scroll-driven content refreshes.
    /// </summary>
    private async Task AddLobbiesBody(List<Dictionary<string, object>> rows, Dictionary<string, object> response, StackPanel results, int mine)
    {
        var cars = Arr(response, "cars").Cast<Dictionary<string, object>>().ToList();
        // Keyed on car id so server car lists and missing-content entries can show labels.
        // ToDictionary throws if two cars share an id.
        var carById = cars.ToDictionary(c => S(c, "id", ""));
        var search = Input("Search everything", lobbyQuery, false);
        var refresh = Btn("Refresh server list", null);
        var summary = LibraryText(results, "", 12, false);
        Field(Bar(results), "Search", search, 360);
        // The first choice has an empty value and means no track filter. The rest are the distinct
        // track labels, sorted ignoring case, with the saved lobbyTrackFilter preselected.
        var r = Bar(results); var track = Select("Any track", new[] { new Choice("", "Any track", null) }.Concat(rows.Select(x => S(x, "track_label", "")).Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(v => new Choice(v, v, null))), lobbyTrackFilter); Field(r, "Track", track, 240);
        // Each car choice carries its car dictionary as Data, which draw later passes to
        // LobbyAllows.
        var car = Select("Any car", new[] { new Choice("", "Any car", null) }.Concat(cars.Select(c => new Choice(S(c, "id", ""), S(c, "label", ""), c))), lobbyCarFilter); Field(r, "Car", car, 240);
        var sort = Select("Sorting", new[] { new Choice("activity", "Most active", null), new Choice("name", "Name", null), new Choice("ping", "Lowest ping", null) }, lobbySort); Field(r, "Sort by", sort, 150);
        var population = Bar(results);
        population.VerticalAlignment = VerticalAlignment.Bottom;
        var populated = Toggle("Players already on the server", lobbyHasPlayers); var slots = Toggle("Slots available", lobbyOpenSlots);
        population.Children.Add(populated); population.Children.Add(slots);
        var filters = Bar(results);
        var unlocked = Toggle("No password", lobbyNoPassword); var missingOnly = Toggle("Replacements identified", lobbyMissingOnly);
        filters.Children.Add(unlocked); filters.Children.Add(missingOnly);
        var contentStatus = Text("Content checking starts near the top of the list, then continues through the remaining compatible servers in the background.", 13, false);
        var freshness = LibraryText(results, "", 12, false); freshness.Foreground = Brush("Warning");
        var table = Table(results, rows, new[] { "name", "address", "track_label", "access_label", "players_label", "session_label", "ping_label", "content" });
        table.MinHeight = 250;
        // Scrolling checks content for newly visible rows, but only while this page's generation
        // is still current.
        table.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(async (s, ev) => { if (mine == generation) await RefreshVisibleContentAsync(); }));
        var detail = new StackPanel();
        results.Children.Add(detail);

        // Stays true while the controls are built, so their early change events do nothing. It is
        // set to false just before the first draw.
        bool updatingFilters = true;
        string chosenCar = "";
        // Declared here so draw can call it. It is assigned further down.
        Action details = null;
        Action draw = () =>
        {
            if (updatingFilters) return;
            // Copying the control values into the lobby fields lets a rebuilt page start with the
            // same filters.
            lobbyQuery = search.Text; lobbyTrackFilter = Convert.ToString(Selected(track).Value); lobbyCarFilter = Convert.ToString(Selected(car).Value); lobbySort = Convert.ToString(Selected(sort).Value);
            lobbyHasPlayers = populated.IsChecked == true; lobbyOpenSlots = slots.IsChecked == true; lobbyNoPassword = unlocked.IsChecked == true; lobbyMissingOnly = missingOnly.IsChecked == true;
            // Prefers the row selected now, otherwise the address details last recorded, so the
            // selection survives refiltering.
            string address = LobbyAddress(table.SelectedItem as Dictionary<string, object> ?? D());
            if (address == "") address = lobbySelectedAddress;
            // Every whitespace-separated word must appear in the row's search_text, ignoring case.
            // For example, "spa gt3" keeps only rows containing both words, in any order.
            string[] terms = search.Text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var selectedCar = Selected(car).Data;
            // Slots available needs a known capacity: 8 of 10 passes, but 10 of 10 and a max of 0
            // do not. Replacements identified keeps rows whose content lists at least one missing
            // item.
            IEnumerable<Dictionary<string, object>> filtered = rows.Where(x =>
                terms.All(term => S(x, "search_text", "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                && (lobbyTrackFilter == "" || S(x, "track_label", "") == lobbyTrackFilter)
                && (lobbyCarFilter == "" || LobbyAllows(x, selectedCar))
                && (!lobbyHasPlayers || N(x, "players", 0) > 0)
                && (!lobbyOpenSlots || (N(x, "max_players", 0) > 0 && N(x, "players", 0) < N(x, "max_players", 0)))
                && (!lobbyNoPassword || !B(x, "locked"))
                && (!lobbyMissingOnly || Rows(Obj(Val(x, "content", null)), "missing").Count > 0));

            // Ping sorting sends a ping of 0 or less to the end via double.MaxValue and breaks
            // ties by more players. The default activity sort puts the busiest servers first, then
            // sorts by name.
            filtered = lobbySort == "name" ? filtered.OrderBy(x => S(x, "name", ""), StringComparer.OrdinalIgnoreCase)
                : lobbySort == "ping" ? filtered.OrderBy(x => N(x, "ping", 0) > 0 ? N(x, "ping", 0) : double.MaxValue).ThenByDescending(x => N(x, "players", 0))
                : filtered.OrderByDescending(x => N(x, "players", 0)).ThenBy(x => S(x, "name", ""), StringComparer.OrdinalIgnoreCase);

            var visible = filtered.ToList();
            table.ItemsSource = visible;
            // This is null when the remembered server was filtered out, so details shows the
            // selection prompt.
            table.SelectedItem = visible.FirstOrDefault(x => LobbyAddress(x) == address);
            // "0 of 12 servers" gets the broaden-search hint. An empty list with no rows at all
            // gets no hint.
            summary.Text = visible.Count + " of " + rows.Count + " servers" + (visible.Count == 0 && rows.Count > 0 ? " · Try a broader search or clear filters." : "");
            details();
        };
        details = () =>
        {
            detail.Children.Clear();
            var row = table.SelectedItem as Dictionary<string, object>;
            if (row == null) { detail.Children.Add(Text(rows.Count == 0 ? "No servers available yet. You can still join by address from the Online session." : "Select a server to see its cars and connection details.")); return; }
            // Remembered so a redraw or a rebuilt page can reselect this server.
            lobbySelectedAddress = LobbyAddress(row);
            detail.Children.Add(Text(S(row, "name", ""), 18, true));
            detail.Children.Add(Text(LobbyTrack(row) + " · " + S(row, "session_label", "")));
            detail.Children.Add(Text(LobbyAddress(row) + " · " + S(row, "players_label", "") + " players · " + S(row, "access_label", "")));
            var lobbyCars = Arr(row, "cars").Select(x => Convert.ToString(x)).ToList();
            // An id with no matching installed car is shown as the raw id.
            detail.Children.Add(Text(lobbyCars.Count == 0 ? "Car restrictions not supplied. EVO will confirm compatibility." : "Allowed cars: " + string.Join(", ", lobbyCars.Select(x => carById.ContainsKey(x) ? S(carById[x], "label", "") : x))));
            var content = Obj(Val(row, "content", null));
            // Copies each missing entry so renaming it below leaves the row's own content data
            // unchanged.
            var replacementCars = Rows(content, "missing").Select(x => new Dictionary<string, object>(x)).ToList();
            foreach (var missing in replacementCars)
            {
                // A missing car whose id matches an installed car is shown under that car's label.
                if (S(missing, "kind", "") == "Car" && carById.ContainsKey(S(missing, "id", ""))) missing["name"] = S(carById[S(missing, "id", "")], "label", "");
            }
            var needed = Text(S(content, "label", "Content not checked"), 14, true);
            if (replacementCars.Count > 0) needed.Foreground = Brush("Warning");
            detail.Children.Add(needed);
            if (replacementCars.Count > 0) { var t = Table(detail, replacementCars, new[] { "kind", "name", "reason" }); t.MinHeight = 95; t.MaxHeight = 220; t.Columns[0].Header = "Type"; t.Columns[0].Width = 90; t.Columns[1].Header = "Missing content"; t.Columns[2].Header = "Why"; }
            detail.Children.Add(Text(S(content, "note", "")));
            if (replacementCars.Count > 0) Bar(detail).Children.Add(Btn("Open Mods & packages", async () => await Nav("library")));
            // A server that publishes no car list allows every installed car.
            var allowed = cars.Where(x => lobbyCars.Count == 0 || lobbyCars.Contains(S(x, "id", ""))).OrderBy(x => S(x, "label", "")).ToList();
            var carOptions = Bar(detail);
            // Keeps the car chosen for a previous server if this server allows it. Otherwise it
            // starts from the car filter.
            string currentChoice = allowed.Any(x => S(x, "id", "") == chosenCar) ? chosenCar : lobbyCarFilter;
            var joinCar = Select("Car for this lobby", allowed.Select(x => new Choice(S(x, "id", ""), S(x, "label", ""), x)), currentChoice); Field(carOptions, "Your car", joinCar, 360);
            // Read back from the picker so chosenCar holds the value it actually selected.
            chosenCar = Convert.ToString(Selected(joinCar).Value);
            joinCar.SelectionChanged += (s, e) => chosenCar = Convert.ToString(Selected(joinCar).Value);
            var ready = Btn("Use this server", async () => await UseLobbyAsync(row, null, Selected(joinCar).Data ?? D(), joinCar, search, null), true);
            // Joining needs at least one allowed car, a non-empty server IP and a TCP port above
            // 0.
            ready.IsEnabled = allowed.Count > 0 && S(row, "server_ip", "") != "" && N(row, "server_tcp_port", 0) > 0; carOptions.Children.Add(ready);
            if (allowed.Count == 0) detail.Children.Add(Text("None of your installed cars match this server’s published car list. Install a matching car or choose another server.")); else detail.Children.Add(Text("Use this server opens the Online session, where you can enter a password and join."));
            // Uses the recorded counts, so a server at 10 of 10 shows this note.
            if (N(row, "max_players", 0) > 0 && N(row, "players", 0) >= N(row, "max_players", 0)) detail.Children.Add(Text("This server was full when its player count was recorded."));
        };

        search.TextChanged += (s, e) => draw(); track.SelectionChanged += (s, e) => draw(); car.SelectionChanged += (s, e) => draw(); sort.SelectionChanged += (s, e) => draw();
        populated.Click += (s, e) => draw(); slots.Click += (s, e) => draw(); unlocked.Click += (s, e) => draw(); missingOnly.Click += (s, e) => draw();
        // Selecting a row rebuilds only the detail panel. The list is not refiltered.
        table.SelectionChanged += (s, e) => details();
        filters.Children.Add(Btn("Clear filters", () =>
        {
            // Suppresses draw while each control is reset, so the list redraws once at the end.
            updatingFilters = true;
            search.Text = "";
            track.SelectedIndex = 0; car.SelectedIndex = 0; sort.SelectedIndex = 0;
            populated.IsChecked = false; slots.IsChecked = false; unlocked.IsChecked = false; missingOnly.IsChecked = false;
            updatingFilters = false;
            draw();
            return Task.FromResult(0);
        }));
        // Enables drawing, then renders the initial list from the saved filter fields.
        updatingFilters = false;
        draw();
    }
    /// <summary>
    /// Captures the generation before the fetch. If another navigation changes it while waiting,
    /// the response is dropped rather than drawn onto a stale page.
    /// </summary>
    async Task AddMultiplayer(FrameworkElement body, Dictionary<string, object> data, Button button, StackPanel results)
    {
        int mine = generation;
        var response = await Call("lobbies", null);
        if (mine == generation) await AddLobbiesBody(Rows(response, "rows"), response, results, mine);
    }
}
