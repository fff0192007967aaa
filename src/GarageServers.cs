using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage
{
    sealed partial class ServerBrowser
    {
        public int mine;
        public Garage garage;
        public List<Dictionary<string, object>> cars;
        public Dictionary<string, Dictionary<string, object>> carById;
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
        public bool updatingFilters, loading, contentChecking, contentChecked, capturing;
        public string chosenCar;
        public HashSet<string> installedCars;
        public Action details, draw;
        public Action<Dictionary<string, object>> apply;
        public Func<bool, bool, Task> load;
    }

    async Task ServersPage(int mine)
    {
        var list = new ServerBrowser { mine = mine, garage = this };
        var data = driveData ?? await Call("drive", null);
        // If the generation moved on during the await, this page is no longer current; stop before
        // building anything or touching shared state.
        if (list.mine != generation) return;
        // Pick is read from drive data only on the first fetch; with cached drive data the
        // in-memory pick, including unsaved edits, is kept.
        if (driveData == null) pick = Obj(Val(data, "pick", null));
        driveData = data;
        list.cars = Rows(data, "cars");
        // Cars sharing a key collapse to the first one, so duplicate keys never throw here.
        list.carById = list.cars.GroupBy(CarKey).ToDictionary(GroupKey, GroupFirst);
        list.rows = new List<Dictionary<string, object>>();
        PageTitle("Online servers", "Live list of EVO servers. Pick one to see its cars and join.");
        var top = Bar(page);
        list.search = Input("Search server, track, car or address", lobbyQuery, false);
        Field(top, "Search servers", list.search, 360);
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
        Func<string, bool, CheckBox> flag = list.FilterBox;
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
        list.track = Select("Lobby track", new[] { new Choice("", "Any track", null) }, null);
        Field(moreBar, "Track / layout", list.track, 330);
        // The car filter starts at the saved value; the track box holds only "Any track" until
        // lobby data fills it.
        list.car = Select("Allowed car", new[] { new Choice("", "Any car", null) }.Concat(list.cars.OrderBy(CarName).Select(CarChoice)), lobbyCarFilter);
        Field(moreBar, "Allowed car", list.car, 330);
        list.sort = Select("Sort lobbies", new[] { new Choice("players", "Most players", null), new Choice("name", "Lobby name", null), new Choice("ping", "Lowest known ping", null) }, lobbySort);
        Field(moreBar, "Sort by", list.sort, 220);
        // Opened when a saved track or car filter is active, so a filter hiding rows stays
        // visible.
        more.IsExpanded = lobbyTrackFilter != "" || lobbyCarFilter != "";

        var left = new StackPanel();
        var right = new StackPanel();
        list.split = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        list.split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        list.split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        list.split.SizeChanged += list.SplitSizeChanged;
        right.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(right, 1);
        list.split.Children.Add(left);
        var rightPane = Pane(right);
        Grid.SetColumn(rightPane, 1);
        list.split.Children.Add(rightPane);
        page.Children.Add(list.split);
        FitWorkspace(list.split, 64);

        // The table is built with no columns and cleared, so only the template columns below are
        // shown.
        list.table = Table(left, list.rows, new string[0]);
        list.table.Columns.Clear();
        // Fits the two-line server cell: the name plus the sub label under it.
        list.table.RowHeight = 62;
        list.table.GridLinesVisibility = DataGridGridLinesVisibility.None;
        list.table.BorderThickness = new Thickness(0);
        Func<string, DataTemplate> template = CellTemplate;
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
        list.table.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Players",
            Width = new DataGridLength(70),
            CellTemplate = template("<StackPanel VerticalAlignment='Center'><TextBlock Text='{Binding [players_label]}' Margin='0,0,0,7'/><ProgressBar Minimum='0' Maximum='100' Value='{Binding [_occupancy]}' Height='5' Foreground='{DynamicResource Accent}' Background='{DynamicResource Track}' BorderThickness='0'/></StackPanel>")
        });
        list.table.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Ping",
            Width = new DataGridLength(65),
            CellTemplate = template("<Border Background='{Binding [_pingBrush]}' CornerRadius='12' Padding='8,5' VerticalAlignment='Center'><TextBlock Text='{Binding [ping_label]}' Foreground='White' HorizontalAlignment='Center'/></Border>")
        });
        list.table.MinHeight = 100;
        list.table.MaxHeight = 420;
        list.split.SizeChanged += list.TableSizeChanged;
        // Ordering comes from the Sort box; header sorting would fight it.
        list.table.CanUserSortColumns = false;

        list.detail = Card(right, null);
        list.detail.Children.Add(Text("Select a server to see its cars and connection details.", 12, false));
        list.updatingFilters = false;
        list.loading = false;
        list.contentChecking = false;
        list.contentChecked = false;
        list.capturing = false;
        list.chosenCar = S(pick, "car", "");
        // Installed car ids match regardless of case.
        list.installedCars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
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
        Bar(morePanel).Children.Add(Btn("Clear filters", list.ClearFilters, false));
        list.apply = list.Apply;
        list.load = list.Load;
        // The Refresh button is created only after all handlers are wired, and it is appended
        // after the search field.
        list.refresh = Btn("Refresh", list.RefreshClicked, false);
        list.refresh.VerticalAlignment = VerticalAlignment.Bottom;
        list.refresh.Margin = new Thickness(0, 0, 8, 18);
        top.Children.Add(list.refresh);
        // The shortcut button appears only when the pick holds a server address.
        if (S(pick, "server_ip", "") != "")
        {
            var open = Btn("Open " + S(pick, "server_name", "selected server"), OpenPickedServer, false);
            open.VerticalAlignment = VerticalAlignment.Bottom;
            open.Margin = new Thickness(0, 0, 8, 18);
            open.MaxWidth = 320;
            top.Children.Add(open);
        }

        var update = Section(page, "Update official lobby list");
        var updatePanel = (StackPanel)update.Content;
        updatePanel.Children.Add(Text("Official lobbies are saved from EVO’s Multiplayer browser. Capture launches EVO, opens its server list and closes the game afterward. Directory listings can be searched with EVO closed.", 12, false));
        Bar(updatePanel).Children.Add(Btn("Capture from EVO", list.Capture, false));
        list.progress = Text("", 12, false);
        updatePanel.Children.Add(list.progress);
        Poll(list.PollStatus, 3);
        Poll(list.PollContent, 2);
        Poll(list.PollList, 20);

        if (lobbyData == null && lobbyPrefetch != null)
        {
            var prefetched = await lobbyPrefetch;
            // Same stale-page check after the prefetch await.
            if (list.mine != generation) return;
            // The list may have been filled while awaiting the prefetch; keep the data already in
            // place rather than overwrite it with the prefetched copy.
            if (prefetched != null && lobbyData == null) lobbyData = prefetched;
        }
        if (lobbyData != null)
        {
            // Cached lobby data is shown at once, and the load below runs without being awaited so
            // the page can finish without waiting on the network.
            list.apply(lobbyData);
            list.load(false, false);
        }
        else await list.load(false, false);
        // Checked again because the page may have been replaced during the load.
        if (list.mine != generation) return;
        await Dispatcher.InvokeAsync(list.FinishLoad);
    }
    private sealed partial class ServerBrowser{
        public List<Dictionary<string,object>> cars;
        public Dictionary<string,Dictionary<string,object>> carById;
        public List<Dictionary<string,object>> rows;
        public TextBox search;
        public Button refresh;
        public TextBlock summary;
        public TextBlock freshness;
        public TextBlock contentStatus;
        public WrapPanel flags;
        public CheckBox populated;
        public CheckBox slots;
        public CheckBox unlocked;
        public CheckBox lowPing;
        public CheckBox missingOnly;
        public CheckBox hideGarage;
        public ComboBox track;
        public ComboBox car;
        public ComboBox sort;
        public Grid split;
        public DataGrid table;
        public StackPanel detail;
        public bool updatingFilters;
        public bool loading;
        public bool contentChecking;
        public bool contentChecked;
        public bool capturing;
        public string chosenCar;
        public HashSet<string> installedCars;
        public Action details;
        public Action draw;
        public Action<Dictionary<string,object>> apply;
        public Func<bool,bool,Task> load;
        public TextBlock progress;
        public Garage owner;
        public int mine;
        public CheckBox Flag(string label,bool on){CheckBox chip=owner.Check(label,on);chip.Style=(Style)owner.Resources["ToggleChip"];flags.Children.Add(chip);return chip;}
        /// <summary>
        /// The side column gets 40% of the width, capped at 280; e.g. 500 wide gives 200, 1000 wide
        /// gives 280.
        /// </summary>
        public void SplitWidthChanged(object s,SizeChangedEventArgs e){split.ColumnDefinitions[1].Width=new GridLength(Math.Min(280,split.ActualWidth*0.4));}
        /// <summary>
        /// Table height follows the split, minus 8, never below 100.
        /// </summary>
        public void SplitHeightChanged(object s,SizeChangedEventArgs e){table.Height=Math.Max(100,split.ActualHeight-8);}
    }
}
