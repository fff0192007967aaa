/*
 * Builds the online server browser page. It loads drive data, reusing the cached copy when there
 * is one, and creates a ServerBrowser that holds every control and flag. It lays out search,
 * filters, the lobby table, a detail card and a capture section, then wires the controls' events
 * to the browser's handlers. After each await it compares view.mine with generation and abandons
 * the build if a newer page has started. Lobby data comes from a cache, an awaited prefetch or a
 * fresh load, and three polls keep the page current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class Garage : Window
{
    /// <summary>
    /// mine is stored on the view and compared with generation after each await here; a mismatch
    /// means a newer page was opened, so the build stops.
    /// </summary>
    private async Task ShowServers(int mine)
    {
        ServerBrowser view = new ServerBrowser();
        view.mine = mine;
        view.garage = this;
        // Cached drive data skips the call, and only the first fetch, while driveData is still
        // null, seeds pick below, so later visits keep the current pick.
        Dictionary<string, object> data = driveData ?? await Call("drive", null);
        if (view.mine != generation)
        {
            return;
        }
        if (driveData == null)
        {
            pick = Obj(Val(data, "pick", null));
        }
        driveData = data;
        view.cars = Rows(data, "cars");
        // Grouping by CarId and keeping the first car of each group lets duplicate ids coexist; if
        // two rows share an id, only the earlier one is reachable by id.
        view.carById = view.cars.GroupBy(CarId).ToDictionary(CarGroupId, FirstInGroup);
        view.rows = new List<Dictionary<string, object>>();
        PageTitle("Online servers", "Live list of EVO servers. Pick one to see its cars and join.");
        WrapPanel top = Bar(page);
        view.search = Input("Search server, track, car or address", lobbyQuery, false);
        Field(top, "Search servers · name, track, car or address", view.search, 540);
        view.refresh = null;
        view.summary = Text("Loading servers…", 13, true);
        view.summary.Foreground = Brush("Accent");
        page.Children.Add(view.summary);
        view.freshness = Text("", 12, false);
        view.freshness.Foreground = Brush("Dim");
        page.Children.Add(view.freshness);
        view.contentStatus = Text("Checking your game’s content in the background…", 12, false);
        view.contentStatus.Foreground = Brush("Dim");
        page.Children.Add(view.contentStatus);
        Expander filters = Section(page, "Filters");
        StackPanel filterPanel = (StackPanel)filters.Content;
        WrapPanel selects = Bar(filterPanel);
        view.track = Select("Lobby track", new Choice[] { new Choice("", "Any track", null) }, null);
        Field(selects, "Track / layout", view.track, 330);
        // The list starts with an empty-valued Any car entry, followed by every car sorted by
        // label; lobbyCarFilter preselects the saved choice.
        view.car = Select("Allowed car", new Choice[] { new Choice("", "Any car", null) }.Concat(view.cars.OrderBy(CarLabel).Select(CarChoice)), lobbyCarFilter);
        Field(selects, "Allowed car", view.car, 330);
        view.sort = Select("Sort lobbies", new Choice[] { new Choice("players", "Most players", null), new Choice("name", "Lobby name", null), new Choice("ping", "Lowest known ping", null) }, lobbySort);
        Field(selects, "Sort by", view.sort, 220);
        WrapPanel toggles = Bar(filterPanel);
        view.populated = Check("Has players", lobbyHasPlayers);
        view.slots = Check("Open slots", lobbyOpenSlots);
        view.unlocked = Check("No password", lobbyNoPassword);
        toggles.Children.Add(view.populated);
        toggles.Children.Add(view.slots);
        toggles.Children.Add(view.unlocked);
        view.missingOnly = Check("Missing content", lobbyMissingOnly);
        toggles.Children.Add(view.missingOnly);
        // Filters start expanded only when a saved filter is active, such as a non-empty track or
        // car filter or any ticked checkbox; otherwise they stay collapsed.
        filters.IsExpanded = lobbyTrackFilter != "" || lobbyCarFilter != "" || lobbyHasPlayers || lobbyOpenSlots || lobbyNoPassword || lobbyMissingOnly;
        view.table = Table(page, view.rows, new string[] { "name", "track_label", "session_label", "players_label", "ping_label", "access_label", "content_label" });
        // Headers are assigned by index, so this array must keep the same order as the field names
        // passed to Table just above.
        string[] headers = new string[] { "Server", "Track / layout", "Session", "Players", "Ping", "Access", "Content" };
        for (int i = 0; i < headers.Length; i++)
        {
            view.table.Columns[i].Header = headers[i];
        }
        // The three text columns share the leftover width in a 2.4:2:1 ratio, while players, ping,
        // access and content get fixed widths.
        view.table.Columns[0].Width = new DataGridLength(2.4, DataGridLengthUnitType.Star);
        view.table.Columns[1].Width = new DataGridLength(2, DataGridLengthUnitType.Star);
        view.table.Columns[2].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        view.table.Columns[3].Width = 80;
        view.table.Columns[4].Width = 80;
        view.table.Columns[5].Width = 110;
        view.table.Columns[6].Width = 185;
        view.table.MinHeight = 260;
        view.table.MaxHeight = 390;
        view.table.CanUserSortColumns = false;
        view.detail = Card(page, null);
        view.detail.Children.Add(Text("Select a server to see its cars and connection details.", 12, false));
        view.updatingFilters = false;
        view.loading = false;
        view.contentChecking = false;
        view.contentChecked = false;
        view.capturing = false;
        // Starts from the car stored in pick, or empty if none; installedCars compares ids
        // ignoring case.
        view.chosenCar = S(pick, "car", "");
        view.installedCars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        view.details = view.ShowDetails;
        view.draw = view.Draw;
        // Handlers are attached only after every control has its initial value, so setting those
        // values above does not reach them.
        view.search.TextChanged += view.SearchChanged;
        view.track.SelectionChanged += view.TrackChanged;
        view.car.SelectionChanged += view.CarChanged;
        view.sort.SelectionChanged += view.SortChanged;
        view.populated.Click += view.PopulatedClicked;
        view.slots.Click += view.SlotsClicked;
        view.unlocked.Click += view.UnlockedClicked;
        view.missingOnly.Click += view.MissingOnlyClicked;
        view.table.SelectionChanged += view.TableSelectionChanged;
        Bar(filterPanel).Children.Add(Btn("Clear filters", view.ClearFilters, false));
        view.apply = view.ApplyLobbies;
        view.load = view.LoadLobbies;
        view.refresh = Btn("Refresh", view.RecheckContent, false);
        view.refresh.VerticalAlignment = VerticalAlignment.Bottom;
        view.refresh.Margin = new Thickness(0, 0, 8, 18);
        top.Children.Add(view.refresh);
        // The shortcut appears only when pick already names a server address. It marks pick as
        // reached via a server, drops keyboard focus and navigates to Drive.
        if (S(pick, "server_ip", "") != "")
        {
            Button open = Btn("Open " + S(pick, "server_name", "selected server"), async () =>
            {
                pick["via"] = "server";
                Keyboard.ClearFocus();
                await Navigate("Drive");
            }, false);
            open.VerticalAlignment = VerticalAlignment.Bottom;
            open.Margin = new Thickness(0, 0, 8, 18);
            open.MaxWidth = 320;
            top.Children.Add(open);
        }
        Expander capture = Section(page, "Update official lobby list");
        StackPanel capturePanel = (StackPanel)capture.Content;
        capturePanel.Children.Add(Text("Official lobbies are saved from EVO’s Multiplayer browser. Capture launches EVO, opens its server list and closes the game afterward. Directory listings can be searched with EVO closed.", 12, false));
        Bar(capturePanel).Children.Add(Btn("Capture from EVO", view.CaptureList, false));
        view.progress = Text("", 12, false);
        capturePanel.Children.Add(view.progress);
        // Three polls run with intervals 3, 2 and 20, covering capture progress, content checking
        // and a periodic reload.
        Poll(view.PollCapture, 3);
        Poll(view.PollContent, 2);
        Poll(view.Reload, 20);
        // A pending prefetch is awaited only when nothing is cached; if lobbyData was filled
        // during the wait, that value is kept over the prefetched one.
        if (lobbyData == null && lobbyPrefetch != null)
        {
            Dictionary<string, object> prefetched = await lobbyPrefetch;
            if (view.mine != generation)
            {
                return;
            }
            if (prefetched != null && lobbyData == null)
            {
                lobbyData = prefetched;
            }
        }
        // With cached lobbies the table is drawn at once and load runs without being awaited;
        // otherwise the page waits for the first load.
        if (lobbyData != null)
        {
            view.apply(lobbyData);
            view.load(false, false);
        }
        else
        {
            await view.load(false, false);
        }
        // Focus moves to search only if this page is still current, and the call is queued on the
        // dispatcher rather than made directly.
        if (view.mine == generation)
        {
            await Dispatcher.InvokeAsync(view.FocusSearch);
        }
    }
}
