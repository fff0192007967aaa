/*
 * Builds the online server browser page and runs its filtering, sorting and detail view.
 * LobbiesPage creates a ServerBrowser to hold every control and flag, wires its handlers, and then
 * fills it from cached lobby data, a pending prefetch or a fresh load. Each filter change goes
 * through Draw. Draw saves the choices into the garage's lobby fields, rebuilds the visible rows
 * and calls ShowDetails to redraw the right-hand panel for the selected row. The mine field
 * records the page generation, and the builder stops after any await once the garage has moved on
 * to another generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class Garage
{
    sealed partial class ServerBrowser
    {
        /// <summary>
        /// Generation number the page was built for. LobbiesPage compares it with the garage's
        /// current generation after each await and abandons the build when they differ.
        /// </summary>
        public int mine;
        public Garage garage;
        /// <summary>
        /// Car rows from the drive data. carById holds the same rows keyed by CarGroupId, keeping
        /// only the first row of each CarId group.
        /// </summary>
        public List<Dictionary<string, object>> cars;
        public Dictionary<string, Dictionary<string, object>> carById;
        /// <summary>
        /// All lobby rows before filtering. Draw filters and sorts these into the table's
        /// ItemsSource, and their count is the total in the summary text.
        /// </summary>
        public List<Dictionary<string, object>> rows;
        public TextBox search;
        public Button refresh;
        public TextBlock summary, freshness, contentStatus, progress;
        public WrapPanel flags;
        public CheckBox populated, slots, unlocked, lowPing, missingOnly, hideGarage;
        public ComboBox track, car, sort;
        public Grid split;
        public DataGrid table;
        public Panel detail;
        /// <summary>
        /// While updatingFilters is set, Draw returns at once, so controls reset in code do not
        /// each trigger a redraw.
        /// </summary>
        public bool updatingFilters, loading, contentChecking, contentChecked, capturing;
        /// <summary>
        /// Car id last picked in the join selector, kept across detail rebuilds. It is seeded from
        /// the pick's car.
        /// </summary>
        public string chosenCar;
        public HashSet<string> installedCars;
        /// <summary>
        /// Handlers call Draw and ShowDetails only through these delegates, so the delegates must
        /// be set before any event is wired.
        /// </summary>
        public Action details, draw;
        public Action<Dictionary<string, object>> apply;
        public Func<bool, bool, Task> load;
    }

    async Task LobbiesPage(int mine)
    {
        var list = new ServerBrowser { mine = mine, garage = this };
        // Drive data is fetched only when nothing is cached; later visits reuse driveData.
        var data = driveData ?? await Call("drive", null);
        // If navigation happened while the call ran, the generation has moved on and this stale
        // build is dropped.
        if (list.mine != generation) return;
        // The pick is taken from the response only when no drive data was cached, so an existing
        // pick and its edits are kept.
        if (driveData == null) pick = Obj(Val(data, "pick", null));
        driveData = data;
        list.cars = Rows(data, "cars");
        // Cars sharing a CarId collapse to the first one, so duplicate entries cannot make
        // ToDictionary throw.
        list.carById = list.cars.GroupBy(CarId).ToDictionary(CarGroupId, FirstInGroup);
        list.rows = new List<Dictionary<string, object>>();
        PageTitle("Online servers", "Live list of EVO servers. Pick one to see its cars and join.");
        var top = Bar(page);
        list.search = Input("Search server, track, car or address", lobbyQuery, false);
        Field(top, "Search servers", list.search, 360);
        // Cleared here and assigned the real button further down, after the handlers it needs
        // exist.
        list.refresh = null;
        list.summary = Text("Loading servers…", 13, true);
        list.summary.Foreground = Brush("Accent");
        page.Children.Add(list.summary);
        list.freshness = Text("", 12, false);
        list.freshness.Foreground = Brush("Dim");
        page.Children.Add(list.freshness);
        list.contentStatus = Text("Checking your game’s content in the background…", 12, false);
        list.contentStatus.Foreground = Brush("Dim");
        page.Children.Add(list.contentStatus);
        list.flags = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        page.Children.Add(list.flags);
        // Flag adds each chip to list.flags, so that panel must already be on the page. Chip order
        // follows these calls.
        Func<string, bool, CheckBox> flag = list.Flag;
        list.populated = flag("Has players", lobbyHasPlayers);
        list.slots = flag("Open slots", lobbyOpenSlots);
        list.unlocked = flag("No password", lobbyNoPassword);
        list.lowPing = flag("Ping under 100 ms", lobbyLowPing);
        list.missingOnly = flag("Missing content", lobbyMissingOnly);
        list.hideGarage = flag("Hide EVO Garage lobbies", lobbyHideGarage);

        var more = Section(page, "More filters");
        more.Style = (Style)Resources["CompactExpander"];
        var morePanel = (StackPanel)more.Content;
        var moreBar = Bar(morePanel);
        // Starts with only the "Any track" choice; this method adds no other track choices.
        list.track = Select("Lobby track", new[] { new Choice("", "Any track", null) }, null);
        Field(moreBar, "Track / layout", list.track, 330);
        list.car = Select("Allowed car", new[] { new Choice("", "Any car", null) }.Concat(list.cars.OrderBy(CarLabel).Select(CarChoice)), lobbyCarFilter);
        Field(moreBar, "Allowed car", list.car, 330);
        list.sort = Select("Sort lobbies", new[] { new Choice("players", "Most players", null), new Choice("name", "Lobby name", null), new Choice("ping", "Lowest known ping", null) }, lobbySort);
        Field(moreBar, "Sort by", list.sort, 220);
        // The expander opens by itself when a saved track or car filter is active, so an active
        // filter is never hidden.
        more.IsExpanded = lobbyTrackFilter != "" || lobbyCarFilter != "";

        var left = new StackPanel();
        var right = new StackPanel();
        // The table takes the remaining star width. The detail pane starts at 280 pixels and is
        // reshaped by SplitWidthChanged.
        list.split = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        list.split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        list.split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        list.split.SizeChanged += list.SplitWidthChanged;
        right.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(right, 1);
        list.split.Children.Add(left);
        var rightPane = Pane(right);
        Grid.SetColumn(rightPane, 1);
        list.split.Children.Add(rightPane);
        page.Children.Add(list.split);
        FitWorkspace(list.split, 64);

        // Created with no columns and then cleared again, so only the template columns below are
        // shown.
        list.table = Table(left, list.rows, new string[0]);
        list.table.Columns.Clear();
        list.table.RowHeight = 62;
        list.table.GridLinesVisibility = DataGridGridLinesVisibility.None;
        list.table.BorderThickness = new Thickness(0);
        Func<string, DataTemplate> template = DataTemplate;
        // Cell templates bind to dictionary keys through indexer syntax. Each row must carry these
        // keys, including the underscore-prefixed display values such as _garageBadge, _occupancy
        // and _pingBrush.
        list.table.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Server",
            Width = new DataGridLength(2.4, DataGridLengthUnitType.Star),
            CellTemplate = template("<StackPanel VerticalAlignment='Center'><DockPanel LastChildFill='True'><Border DockPanel.Dock='Left' Visibility='{Binding [_garageBadge]}' Background='{DynamicResource Accent}' CornerRadius='4' Padding='6,2' Margin='0,0,8,0' VerticalAlignment='Center'><TextBlock Text='EVO GARAGE' FontSize='10' FontWeight='Bold' Foreground='White'/></Border><TextBlock Text='{Binding [name]}' FontSize='16' FontWeight='SemiBold' TextWrapping='NoWrap' TextTrimming='CharacterEllipsis'/></DockPanel><TextBlock Text='{Binding [sub_label]}' TextTrimming='CharacterEllipsis' FontSize='12' Foreground='{DynamicResource Dim}' Margin='0,5,0,0'/></StackPanel>")
        });
        list.table.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Track / layout",
            Width = new DataGridLength(1.8, DataGridLengthUnitType.Star),
            CellTemplate = template("<TextBlock Text='{Binding [track_label]}' VerticalAlignment='Center' TextWrapping='Wrap'/>")
        });
        // The occupancy bar runs from 0 to 100, so _occupancy is read as a percentage of the
        // server's slots.
        list.table.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Players",
            Width = new DataGridLength(70),
            CellTemplate = template("<StackPanel VerticalAlignment='Center'><TextBlock Text='{Binding [players_label]}' Margin='0,0,0,7'/><ProgressBar Minimum='0' Maximum='100' Value='{Binding [_occupancy]}' Height='5' Foreground='{DynamicResource Accent}' Background='{DynamicResource Field}' BorderThickness='0'/></StackPanel>")
        });
        list.table.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Ping",
            Width = new DataGridLength(65),
            CellTemplate = template("<Border Background='{Binding [_pingBrush]}' CornerRadius='12' Padding='8,5' VerticalAlignment='Center'><TextBlock Text='{Binding [ping_label]}' Foreground='White' HorizontalAlignment='Center'/></Border>")
        });
        list.table.MinHeight = 100;
        list.table.MaxHeight = 420;
        list.split.SizeChanged += list.SplitHeightChanged;
        // Header sorting is off because Draw orders the rows itself; a header sort would be lost
        // on the next draw.
        list.table.CanUserSortColumns = false;

        list.detail = Card(right, null);
        list.detail.Children.Add(Text("Select a server to see its cars and connection details.", 12, false));
        list.updatingFilters = false;
        list.loading = false;
        list.contentChecking = false;
        list.contentChecked = false;
        list.capturing = false;
        // An empty string stands for "no car chosen" when the pick has none.
        list.chosenCar = S(pick, "car", "");
        // Installed car ids are compared without regard to case.
        list.installedCars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Set before any event is wired, because every handler calls through these delegates.
        list.details = list.ShowDetails;
        list.draw = list.Draw;
        list.search.TextChanged += list.SearchChanged;
        list.track.SelectionChanged += list.TrackChanged;
        list.car.SelectionChanged += list.CarChanged;
        list.sort.SelectionChanged += list.SortChanged;
        list.populated.Click += list.PopulatedClicked;
        list.slots.Click += list.SlotsClicked;
        list.unlocked.Click += list.UnlockedClicked;
        list.missingOnly.Click += list.MissingOnlyClicked;
        list.lowPing.Click += list.LowPingClicked;
        list.hideGarage.Click += list.HideGarageClicked;
        list.table.SelectionChanged += list.TableSelectionChanged;
        // Clear filters sits in its own bar inside the collapsible section, below the track, car
        // and sort selectors.
        Bar(morePanel).Children.Add(Btn("Clear filters", list.ClearFilters, false));
        list.apply = list.ApplyLobbies;
        list.load = list.LoadLobbies;
        // Despite its label, the button runs RecheckContent.
        list.refresh = Btn("Refresh", list.RecheckContent, false);
        list.refresh.VerticalAlignment = VerticalAlignment.Bottom;
        list.refresh.Margin = new Thickness(0, 0, 8, 18);
        top.Children.Add(list.refresh);
        // The shortcut button appears only when the pick already names a server address.
        if (S(pick, "server_ip", "") != "")
        {
            var open = Btn("Open " + S(pick, "server_name", "selected server"), DriveByServer, false);
            open.VerticalAlignment = VerticalAlignment.Bottom;
            open.Margin = new Thickness(0, 0, 8, 18);
            open.MaxWidth = 320;
            top.Children.Add(open);
        }

        var update = Section(page, "Update official lobby list");
        var updatePanel = (StackPanel)update.Content;
        updatePanel.Children.Add(Text("Official lobbies are saved from EVO’s Multiplayer browser. Capture launches EVO, opens its server list and closes the game afterward. Directory listings can be searched with EVO closed.", 12, false));
        Bar(updatePanel).Children.Add(Btn("Capture from EVO", list.CaptureList, false));
        list.progress = Text("", 12, false);
        updatePanel.Children.Add(list.progress);
        // Three pollers start with this page: capture progress, the content check and a periodic
        // reload. Their intervals are 3, 2 and 20 in Poll's units.
        Poll(list.PollCapture, 3);
        Poll(list.PollContent, 2);
        Poll(list.Reload, 20);

        // A prefetch started elsewhere is awaited only when nothing is cached. Its result is used
        // only if lobbyData is still empty afterwards, so data that arrived during the wait wins.
        if (lobbyData == null && lobbyPrefetch != null)
        {
            var prefetched = await lobbyPrefetch;
            if (list.mine != generation) return;
            if (prefetched != null && lobbyData == null) lobbyData = prefetched;
        }
        // Cached data is shown at once and then refreshed by a load that is not awaited. Without a
        // cache, the page waits for the first load before focusing the search box.
        if (lobbyData != null)
        {
            list.apply(lobbyData);
            list.load(false, false);
        }
        else await list.load(false, false);
        if (list.mine != generation) return;
        // Focus is queued through the Dispatcher so it runs after the newly built controls are in
        // place.
        await Dispatcher.InvokeAsync(list.FocusSearch);
    }
    async Task DriveByServer() {
        // Marks that the Drive page was reached from a server, and clears keyboard focus before
        // navigating.
        pick["via"] = "server";
        Keyboard.ClearFocus();
        await Navigate("Drive");
    }
    private sealed partial class ServerBrowser{
        public void ShowDetails(){
            // With no selected row the panel shows only a hint. Its wording depends on whether any
            // lobby rows exist at all.
            detail.Children.Clear();var row=table.SelectedItem as Dictionary<string,object>;if(row==null){detail.Children.Add(garage.Text(rows.Count==0?"No servers available yet. You can still join by address from the Online session.":"Select a server to see its cars and connection details.",12,false));return;}
            // Remembered so Draw can reselect this server after the list is rebuilt.
            garage.lobbySelectedAddress=LobbyAddress(row);var join=new JoinDialog{owner=this,row=row};
            var title=garage.Text(S(row,"name",""),20,true);title.TextWrapping=TextWrapping.Wrap;detail.Children.Add(title);
            var address=garage.Text(LobbyAddress(row),12,false);address.Foreground=garage.Brush("Dim");detail.Children.Add(address);
            var facts=new WrapPanel{Margin=new Thickness(0,4,0,8)};detail.Children.Add(facts);
            // Each fact is built from its label field as stored in the row, for example
            // players_label and ping_label, rather than from the raw numbers.
            facts.Children.Add(garage.Fact(LobbyTrack(row),"Track"));facts.Children.Add(garage.Fact(S(row,"session_label",""),"Session"));facts.Children.Add(garage.Fact(S(row,"players_label",""),"Players"));facts.Children.Add(garage.Fact(S(row,"ping_label",""),"Ping"));facts.Children.Add(garage.Fact(S(row,"access_label",""),"Access"));
            // Car names come from the row's cars array. An empty array means the server published
            // no list, and a note replaces the names.
            var names=Arr(row,"cars").Select(AsText).ToList();var carLabel=garage.Text("Allowed cars",14,true);carLabel.Margin=new Thickness(0,6,0,4);detail.Children.Add(carLabel);var allowed=garage.Text(names.Count==0?"Not supplied. EVO confirms compatibility when you join.":String.Join(", ",names.Select(join.CarName)),12,false);allowed.TextWrapping=TextWrapping.Wrap;detail.Children.Add(allowed);
            // Missing entries of kind Car get their display name from carById's label when the id
            // is known; other kinds keep the name they arrived with.
            var contentInfo=Obj(Val(row,"content",null));var missing=Rows(contentInfo,"missing").Select(CopyRow).ToList();foreach(var m in missing) if(S(m,"kind","")=="Car" && carById.ContainsKey(S(m,"id","")))m["name"]=S(carById[S(m,"id","")],"label","");
            var contentLabel=garage.Text(S(contentInfo,"label","Content not checked"),14,true);if(missing.Count>0)contentLabel.Foreground=garage.Brush("Warning");detail.Children.Add(contentLabel);
            // The missing-content table's columns are renamed for display, and the type column is
            // fixed at 90 wide.
            if(missing.Count>0){var why=garage.Table(detail,missing,"kind","name","reason");why.MinHeight=95;why.MaxHeight=220;why.Columns[0].Header="Type";why.Columns[0].Width=90;why.Columns[1].Header="Missing content";why.Columns[2].Header="Why";}
            detail.Children.Add(garage.Text(S(contentInfo,"note",""),12,false));
            if(missing.Count>0)garage.Bar(detail).Children.Add(garage.Btn("Open Mods & packages",OpenMods,false));
            // Installed cars that this server allows, sorted by label, fill the join selector. An
            // empty result disables joining below.
            var matching=cars.Where(join.IsAllowed).OrderBy(x=>S(x,"label","")).ToList();
            var joinBar=garage.Bar(detail);
            // The previous choice survives a rebuild only if it still matches this server;
            // otherwise the car filter is the default.
            var chosen=matching.Any(join.IsPreferred)?chosenCar:garage.lobbyCarFilter;join.joinCar=garage.Select("Car for this lobby",matching.Select(x=>new Choice(S(x,"id",""),S(x,"label",""),x)),chosen);garage.Field(joinBar,"Your car",join.joinCar,340);chosenCar=Convert.ToString(Selected(join.joinCar).Value);join.joinCar.SelectionChanged+=join.OnCarChanged;
            // Join stays disabled without a matching car, a server address or a positive TCP port.
            var open=garage.Btn("Use this server",join.Join,true);open.IsEnabled=matching.Count>0 && S(row,"server_ip","")!="" && N(row,"server_tcp_port",0)>0;joinBar.Children.Add(open);
            if(matching.Count==0)detail.Children.Add(garage.Text("None of your installed cars match this server’s published car list. Install a matching car or choose another server.",12,false));else detail.Children.Add(garage.Text("Use this server opens the Online session, where you can enter a password and join.",12,false));
            // The note appears only when max_players is known, that is above zero. For example, 12
            // of 12 shows it, while a row with max 0 never does.
            if(N(row,"max_players",0)>0 && N(row,"players",0)>=N(row,"max_players",0))detail.Children.Add(garage.Text("This server was full when its player count was recorded.",12,false));
        }
        /// <summary>
        /// Filters and sorts the rows on the client and saves the control state into the lobby*
        /// fields; the updatingFilters guard skips draws raised by controls reset in code.
        /// </summary>
        public void Draw(){
            if(updatingFilters)return;var g=garage;g.lobbyQuery=search.Text;g.lobbyTrackFilter=Convert.ToString(Selected(track).Value);g.lobbyCarFilter=Convert.ToString(Selected(car).Value);g.lobbySort=Convert.ToString(Selected(sort).Value);g.lobbyHasPlayers=populated.IsChecked==true;g.lobbyOpenSlots=slots.IsChecked==true;g.lobbyNoPassword=unlocked.IsChecked==true;g.lobbyMissingOnly=missingOnly.IsChecked==true;g.lobbyLowPing=lowPing.IsChecked==true;g.lobbyHideGarage=hideGarage.IsChecked==true;
            // When nothing is selected, for example after rows were replaced, the address
            // remembered by ShowDetails is used.
            var selectedAddress=LobbyAddress(table.SelectedItem as Dictionary<string,object>??new Dictionary<string,object>());if(selectedAddress=="")selectedAddress=g.lobbySelectedAddress;
            // Search text is split on whitespace, and every term must appear case-insensitively in
            // the row's search_text, so "monza gt3" needs both words. The car filter tests against
            // the Data object of the selected choice.
            var terms=search.Text.Split(new[]{' ','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries);var selectedCar=Selected(car).Data;
            // Open slots needs a known max above the player count. Low ping needs a known ping
            // from 1 to 99, so rows with unknown ping are hidden. The track filter must equal
            // track_label exactly.
            IEnumerable<Dictionary<string,object>> q=rows.Where(x=>terms.All(term=>S(x,"search_text","").IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0) && (g.lobbyTrackFilter=="" || S(x,"track_label","")==g.lobbyTrackFilter) && (g.lobbyCarFilter=="" || LobbyAllows(x,selectedCar)) && (!g.lobbyHasPlayers || N(x,"players",0)>0) && (!g.lobbyOpenSlots || (N(x,"max_players",0)>0 && N(x,"players",0)<N(x,"max_players",0))) && (!g.lobbyNoPassword || !B(x,"locked")) && (!g.lobbyLowPing || (N(x,"ping",0)>0 && N(x,"ping",0)<100)) && (!g.lobbyMissingOnly || Rows(Obj(Val(x,"content",null)),"missing").Count>0) && (!g.lobbyHideGarage || !B(x,"evo_garage")));
            // EVO Garage servers always sort first. Ping sort puts unknown ping (0) last and breaks
            // ties by more players. "players" sorts by players, then by name.
            var badgeSorted=q.OrderByDescending(x=>B(x,"evo_garage"));q=g.lobbySort=="name"?badgeSorted.ThenBy(x=>S(x,"name",""),StringComparer.OrdinalIgnoreCase):g.lobbySort=="ping"?badgeSorted.ThenBy(x=>N(x,"ping",0)>0?N(x,"ping",0):double.MaxValue).ThenByDescending(x=>N(x,"players",0)):badgeSorted.ThenByDescending(x=>N(x,"players",0)).ThenBy(x=>S(x,"name",""),StringComparer.OrdinalIgnoreCase);
            // Selection is restored by address, otherwise the first row is selected; details()
            // refreshes the panel even when the selection did not change.
            var list=q.ToList();table.ItemsSource=list;table.SelectedItem=list.FirstOrDefault(x=>LobbyAddress(x)==selectedAddress)??list.FirstOrDefault();summary.Text=list.Count+" of "+rows.Count+" servers"+(list.Count==0&&rows.Count>0?" · Try a broader search or clear filters.":"");details();
        }
        /// <summary>
        /// Draw reads every control itself, so these handlers ignore their arguments and only
        /// trigger a redraw.
        /// </summary>
        public void SearchChanged(object s,TextChangedEventArgs e){draw();}
        public void TrackChanged(object s,SelectionChangedEventArgs e){draw();}
        public void CarChanged(object s,SelectionChangedEventArgs e){draw();}
        public void SortChanged(object s,SelectionChangedEventArgs e){draw();}
        public void PopulatedClicked(object s,RoutedEventArgs e){draw();}
        public void SlotsClicked(object s,RoutedEventArgs e){draw();}
        public void UnlockedClicked(object s,RoutedEventArgs e){draw();}
        public void MissingOnlyClicked(object s,RoutedEventArgs e){draw();}
        public void LowPingClicked(object s,RoutedEventArgs e){draw();}
        public void HideGarageClicked(object s,RoutedEventArgs e){draw();}
        /// <summary>
        /// A selection change only rebuilds the detail panel, not the list.
        /// </summary>
        public void TableSelectionChanged(object s,SelectionChangedEventArgs e){details();}
        /// <summary>
        /// The guard stops each reset from redrawing, and one draw at the end applies the cleared
        /// state. A completed task is returned to fit the button's asynchronous callback.
        /// </summary>
        public Task ClearFilters(){updatingFilters=true;search.Text="";track.SelectedIndex=0;car.SelectedIndex=0;sort.SelectedIndex=0;populated.IsChecked=false;slots.IsChecked=false;unlocked.IsChecked=false;missingOnly.IsChecked=false;lowPing.IsChecked=false;hideGarage.IsChecked=false;updatingFilters=false;draw();return Task.FromResult(0);}
        /// <summary>
        /// Besides returning the chip, this adds it to the flags panel and applies the ToggleChip
        /// style.
        /// </summary>
        public CheckBox Flag(string label,bool on){CheckBox chip=garage.Check(label,on);chip.Style=(Style)garage.Resources["ToggleChip"];flags.Children.Add(chip);return chip;}
        /// <summary>
        /// The detail column keeps 280 pixels but never more than 40% of the split; at 500 wide it
        /// becomes 200.
        /// </summary>
        public void SplitWidthChanged(object s,SizeChangedEventArgs e){split.ColumnDefinitions[1].Width=new GridLength(Math.Min(280,split.ActualWidth*0.4));}
        /// <summary>
        /// The table fills the split's height less 8, but never less than 100. For example, a
        /// 300-high split gives 292.
        /// </summary>
        public void SplitHeightChanged(object s,SizeChangedEventArgs e){table.Height=Math.Max(100,split.ActualHeight-8);}
    }
}
