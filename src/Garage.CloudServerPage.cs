/*
 * Builds the form for renting and running the dedicated server on a VPS. The page first fetches
 * the hosting account, the wallet (only when signed in) and the catalogue. It then lays out the
 * credit and status cards and a setup card with lobby, cars and rotation tabs, and keeps every
 * control on a ServerForm. The form's handlers run after the build has returned. Values turns the
 * controls into one request dictionary, checking the ranges, and the start and save actions send
 * that dictionary. Starting also uploads the mods in use, and when a server is already live it
 * stops it and polls until it is down before starting again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using ComboBox = System.Windows.Controls.ComboBox;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using CheckBox = System.Windows.Controls.CheckBox;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;

public partial class Garage
{
    #region Cloud hosting

    /// <summary>
    /// The "On VPS" half of Host: builds the rented server form. mine is the generation at call
    /// time; after every await a changed generation means another page replaced this one, so
    /// drawing stops.
    /// </summary>
    async Task CloudServerPage(int mine)
    {
        // The form keeps the controls and state that the button and checkbox handlers need after
        // this method has returned.
        ServerForm form = new ServerForm();
        form.owner = this;
        form.mine = mine;
        Dictionary<string, object> hosting = await Call("cloud-hosting", null);
        if (mine != generation) return;
        page.Children.Add(Text("Rent a server", 28, true));
        page.Children.Add(Text("The dedicated server runs on the rented VPS. Your PC is only the control panel, and the lobby continues when Garage closes.", 14, false));
        form.signedIn = B(Obj(hosting, "account"), "signed_in");
        form.profile = Obj(hosting, "profile");
        // Signed-out users still see the form. The wallet stays empty, so renting stays off.
        if (!form.signedIn) Bar(page).Children.Add(Btn("Sign in to host a lobby", GoAccount, true));
        // The operator check at the end reads this same wallet, so for signed-out users it sees
        // only the empty dictionary.
        form.wallet = new Dictionary<string, object>();
        StackPanel access = Card(page, "EVO credits");
        if (form.signedIn)
        {
            form.wallet = await Call("account/wallet", null);
            if (mine != generation) return;
            // When the wallet reports available, the balance is shown. Otherwise the server's
            // message is shown instead.
            access.Children.Add(Text(B(form.wallet, "available") ? S(form.wallet, "balance", "") + " credits available" : S(form.wallet, "message", ""), 20, true));
        }
        else access.Children.Add(Text("Sign in to see your credits and server rentals.", 14, false));
        form.price = Text("", 16, true);
        access.Children.Add(form.price);
        StackPanel availability = Card(page, "Server status");
        form.serverStatus = Text("Checking the VPS lobby service…", 14, false);
        availability.Children.Add(form.serverStatus);
        form.hosted = new StackPanel();
        availability.Children.Add(form.hosted);
        form.catalogue = await Call("cloud-hosting/catalog", null);
        if (mine != generation) return;
        // When the catalogue gives no max_players the cap is 12. Values uses this cap as the upper
        // bound of the players field.
        form.maximumPlayers = (int)N(form.catalogue, "max_players", 12);

        StackPanel setup = Card(page, "Create your lobby");
        // The tab keys must stay in the same order as the panels. The chip callback finds a panel
        // with Array.IndexOf, so "cars" gives 1 and shows panels[1].
        object[] tabs = { "lobby", "cars", "rotation" };
        form.panels = new StackPanel[] { new StackPanel(), new StackPanel(), new StackPanel() };
        ChipRow(setup, "Server settings", tabs, "lobby", delegate(object tab) { showPanel(form.panels, Array.IndexOf(tabs, tab)); return Task.FromResult(0); });
        foreach (StackPanel panel in form.panels) setup.Children.Add(panel);
        // The lobby panel starts visible, to match the "lobby" default chip.
        showPanel(form.panels, 0);

        StackPanel lobby = form.panels[0];
        WrapPanel details = Bar(lobby);
        form.name = Input("Lobby name", S(form.profile, "name", ""));
        Field(details, "Lobby name", form.name, 360);
        // The saved track is found by its name and layout first, so it is kept when catalogue
        // indexes move; otherwise by its saved index.
        object savedTrack = Rows(form.catalogue, "tracks").Where(form.IsCurrentTrack).Select(delegate(Dictionary<string, object> x) { return Val(x, "index", null); }).FirstOrDefault() ?? Val(form.profile, "track_index", null);
        form.tracks = Select("Cloud lobby track", Rows(form.catalogue, "tracks").Select(ToChoice), savedTrack);
        Field(details, "Track / layout", form.tracks, 400);
        form.players = Input("Player limit", S(form.profile, "max_players", ""));
        Field(details, "Players", form.players, 150);
        // The profile stores practice in seconds and the box shows minutes: the default 3600
        // appears as "60". Values multiplies by 60 again.
        form.duration = Input("Practice minutes", (N(form.profile, "practice_duration", 3600) / 60).ToString("0"));
        Field(details, "Practice · minutes", form.duration, 150);
        form.hour = Input("Time of day", S(form.profile, "tod_hour", ""));
        Field(details, "Time · hour", form.hour, 150);
        form.minute = Input("Minute", S(form.profile, "tod_minute", ""));
        Field(details, "Minute", form.minute, 150);
        form.multiplier = Input("Time multiplier", S(form.profile, "time_mult", ""));
        Field(details, "Time speed · 0 freezes", form.multiplier, 180);
        Dictionary<string, object> options = Obj(form.catalogue, "options");
        form.combos = new Dictionary<string, ComboBox>();
        // Each combo is keyed by its catalogue option name, and Values writes the selected value
        // back under the same key. Each label replaces underscores with spaces, so
        // "weather_behaviour" reads "weather behaviour".
        foreach (string option in new string[] { "weather", "weather_behaviour", "grip", "tuning" })
        {
            form.combos[option] = Strings(option, Arr(options, option), Val(form.profile, option, null));
            Field(details, option.Replace('_', ' '), form.combos[option], 240);
        }
        form.privateLobby = Check("Private · hide from public list", B(form.profile, "no_lobby"));
        form.cycle = Check("Repeat practice session", B(form.profile, "cycle"));
        form.penalties = Check("Track-cut penalties", B(form.profile, "penalties"));
        WrapPanel toggles = Bar(lobby);
        toggles.Children.Add(form.privateLobby);
        toggles.Children.Add(form.cycle);
        toggles.Children.Add(form.penalties);
        // Without damage support the slider is not shown and Values sends full damage.
        form.damageSupported = B(form.catalogue, "damage_supported");
        // Damage defaults to 100 when the profile has no damage_pct. The slider's handler keeps
        // this value current.
        form.damageValue = (int)N(form.profile, "damage_pct", 100);
        if (form.damageSupported) Slide(lobby, "Damage (%)", form.damageValue, 0, 100, 1, form.DamageChanged);
        StackPanel passwords = (StackPanel)Section(lobby, "Optional passwords").Content;
        form.driverPassword = new PasswordBox();
        form.adminPassword = new PasswordBox();
        Field(passwords, "Driver password", form.driverPassword, 340);
        Field(passwords, "Admin password", form.adminPassword, 340);

        StackPanel cars = form.panels[1];
        // Saved ids are converted to strings so they compare equal to the catalogue's string ids.
        form.selectedCars = new HashSet<string>(Arr(form.profile, "cars").Select(Convert.ToString));
        form.stockIds = new HashSet<string>(Rows(form.catalogue, "cars").Where(IsStock).Select(delegate(Dictionary<string, object> x) { return S(x, "id", ""); }));
        // The box starts ticked when the profile names no cars, or when every stock id is already
        // saved. For example, stock {a,b} with saved {a,b,m} starts ticked.
        form.allCars = Check("Allow all stock cars", form.selectedCars.Count == 0 || form.stockIds.IsSubsetOf(form.selectedCars));
        form.allCars.Click += form.AllCarsClicked;
        cars.Children.Add(form.allCars);
        form.selectedSummary = Text("", 13, true);
        cars.Children.Add(form.selectedSummary);
        form.carSearch = Input("Search cars", "");
        form.carSearch.TextChanged += form.CarSearchChanged;
        Field(cars, "Search cars", form.carSearch, 320);
        form.carList = new StackPanel();
        cars.Children.Add(new ScrollViewer { Content = form.carList, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The redraw is stored as a delegate because the per-car click handlers inside DrawCars
        // call it to rebuild the list.
        form.drawCars = form.DrawCars;
        form.drawCars();

        StackPanel rotating = form.panels[2];
        // Each saved stage is copied into a new dictionary whose cars are a HashSet, so the
        // rotation editor can change stages in place and Values can read them.
        form.rotation = Rows(form.profile, "rotation").Select(delegate(Dictionary<string, object> x) { return D("track_index", Val(x, "track_index", null), "cars", new HashSet<string>(Arr(x, "cars").Select(Convert.ToString))); }).ToList();
        // Values sends the rotation only while it is on, so a saved rotation means it was on.
        form.rotationOn = form.rotation.Count > 0;
        CheckBox rotate = Check("Rotate through extra tracks", form.rotationOn);
        // Unticking only clears the flag. The stages stay in the list and Values leaves them out.
        rotate.Click += delegate { form.rotationOn = rotate.IsChecked == true; };
        rotating.Children.Add(rotate);
        form.rotateMinutes = Input("Rotation minutes", S(form.profile, "rotate_minutes", ""));
        Field(rotating, "Minutes per track · 10–720", form.rotateMinutes, 150);
        StackPanel stages = new StackPanel();
        rotating.Children.Add(stages);
        // Only tracks that pass rotationTrackAllowed are offered. When the catalogue does not
        // allow mod rotation, that means only tracks with an int index.
        form.drawRotation(stages, Bar(rotating), Rows(form.catalogue, "tracks").Where(delegate(Dictionary<string, object> x) { return ServerForm.rotationTrackAllowed(x, B(form.catalogue, "mod_rotation")); }).ToList());

        // These delegates are what the action handlers call, so the handlers never rebuild the
        // page.
        form.values = form.Values;
        form.uploadMods = form.UploadMods;
        form.refresh = form.RefreshStatus;
        // One request key per page build, so a repeated rent call counts as one purchase.
        form.purchaseId = Guid.NewGuid().ToString("N");
        WrapPanel actions = Bar(setup);
        // Rent, start and stop stay disabled until the first status refresh decides.
        form.rent = Btn("Create server", form.Rent, true);
        form.rent.IsEnabled = false;
        actions.Children.Add(form.rent);
        // The lambda passes the page's generation, so the stop-polling loop can quit once another
        // page replaces this one.
        form.start = Btn("Start rented server", delegate { return form.startCloudServer(mine); }, false);
        form.start.IsEnabled = false;
        actions.Children.Add(form.start);
        actions.Children.Add(Btn("Save hosting profile", form.saveProfile, false));
        form.stop = Btn("Stop rented server", form.stopCloudServer, false);
        form.stop.IsEnabled = false;
        actions.Children.Add(form.stop);
        actions.Children.Add(Btn("Refresh status", form.refreshCloud, false));
        // The validation button is added only when the wallet marks the user as an operator.
        if (B(form.wallet, "operator")) actions.Children.Add(Btn("Validate cloud server", form.testCloudServer, false));
        // Awaiting the first refresh means the build completes only after the first status check.
        await form.refresh();
    }

    private sealed partial class ServerForm
    {
        public bool signedIn;
        public Dictionary<string,object> wallet;
        public TextBlock serverStatus;
        public StackPanel hosted;
        public Dictionary<string,object> catalogue;
        public int maximumPlayers;
        public Dictionary<string,object> profile;
        public StackPanel[] panels;
        public TextBox name;
        public ComboBox tracks;
        public TextBox players;
        public TextBox duration;
        public int planHours;
        public TextBox hour;
        public TextBox minute;
        public TextBox multiplier;
        public Dictionary<string,ComboBox> combos;
        public CheckBox privateLobby;
        public CheckBox cycle;
        public CheckBox penalties;
        public PasswordBox driverPassword;
        public PasswordBox adminPassword;
        /// <summary>
        /// These are the explicitly chosen car ids. While "all stock" is ticked, stock ids are
        /// added at read time and are not stored here.
        /// </summary>
        public HashSet<string> selectedCars;
        /// <summary>
        /// Ids of the catalogue cars that IsStock accepts. It is fixed for the life of the page.
        /// </summary>
        public HashSet<string> stockIds;
        public CheckBox allCars;
        public TextBlock selectedSummary;
        public TextBox carSearch;
        public StackPanel carList;
        /// <summary>
        /// DrawCars itself, stored so the closures inside it can redraw.
        /// </summary>
        public Action drawCars;
        public bool damageSupported;
        public int damageValue;
        public bool rotationOn;
        /// <summary>
        /// Each stage holds "track_index" and "cars", a HashSet&lt;string&gt;. An empty car set
        /// means the stage uses the main setup's cars.
        /// </summary>
        public List<Dictionary<string,object>> rotation;
        public TextBox rotateMinutes;
        public Func<Dictionary<string,object>> values;
        public Button start;
        public Button rent;
        public Button stop;
        public Func<Dictionary<string,object>,Task<bool>> uploadMods;
        public Dictionary<string,object> ownRental;
        public TextBlock price;
        public Func<Task> refresh;
        /// <summary>
        /// This key is created once per page build.
        /// </summary>
        public string purchaseId;
        public Garage owner;
        /// <summary>
        /// The generation at the time of the build, compared with the owner's generation after
        /// waits.
        /// </summary>
        public int mine;

        public bool IsCurrentTrack(Dictionary<string,object> x)
        {
            // This is the same match as matchesSavedTrack, with the profile as the saved side. A
            // profile without a track name never matches, so the caller falls back to the saved
            // index.
            return S(profile,"track_name","")!="" && S(x,"track","")==S(profile,"track_name","") && S(x,"layout","")==S(profile,"track_layout","");
        }

        public void DrawCars()
        {
            // The allowed set is the explicit picks plus all stock ids while the box is ticked.
            // For example, stock {a,b,c} with picks {m} and the box ticked shows "4 cars allowed ·
            // 1 modded".
            var allowed=new HashSet<string>(selectedCars);
            if(allCars.IsChecked==true)allowed.UnionWith(stockIds);
            // Any allowed id that is not in stockIds is counted as modded.
            selectedSummary.Text=allowed.Count+" cars allowed · "+allowed.Count(id=>!stockIds.Contains(id))+" modded";
            carList.Children.Clear();
            bool? listingSelected=null;
            // An empty search matches every name, because IndexOf of "" is 0. Allowed cars sort
            // first and then by name, so at most two group headers appear.
            foreach(var car in Rows(catalogue,"cars").Where(x=>S(x,"name").IndexOf(carSearch.Text,StringComparison.OrdinalIgnoreCase)>=0).OrderByDescending(x=>allowed.Contains(S(x,"id"))).ThenBy(x=>S(x,"name"))){
                var identifier=S(car,"id");
                bool selected=allowed.Contains(identifier);
                // A header is added only when the group changes, starting from null so the first
                // car always gets one.
                if(listingSelected!=selected){
                    carList.Children.Add(owner.Text(selected?"SELECTED — allowed on your server":"NOT SELECTED",12,true));
                    listingSelected=selected;
                }
                var box=owner.Check((B(car,"modded")?"[Mod] ":"")+S(car,"name"),selected);
                carList.Children.Add(box);
                box.Click+=(s,e)=>{
                    // When "all stock" is on and a stock car is clicked, the stock set is first
                    // made explicit and the box is unticked. Unticking stock car a from stock
                    // {a,b} then leaves {b}. Setting IsChecked from code raises no Click, so
                    // AllCarsClicked does not run here.
                    if(allCars.IsChecked==true && stockIds.Contains(identifier)){selectedCars.UnionWith(stockIds);allCars.IsChecked=false;}
                    if(box.IsChecked==true)selectedCars.Add(identifier);else selectedCars.Remove(identifier);
                    // The redraw rebuilds and re-sorts the list, so the clicked car moves into its
                    // new group.
                    drawCars();
                };
            }
        }

        public void AllCarsClicked(object s,RoutedEventArgs e)
        {
            // Unticking removes the stock ids from the explicit picks, leaving only non-stock
            // cars. Ticking changes nothing here, because stock ids are added when the set is
            // read.
            if(allCars.IsChecked!=true)selectedCars.ExceptWith(stockIds);
            drawCars();
        }

        public void CarSearchChanged(object s,TextChangedEventArgs e)
        {
            drawCars();
        }

        public void DamageChanged(double v)
        {
            damageValue=(int)v;
        }

        public Dictionary<string,object> Values()
        {
            Keyboard.ClearFocus();
            var chosen=new HashSet<string>(selectedCars);
            if(allCars.IsChecked==true)chosen.UnionWith(stockIds);
            // An empty effective set stops here, before any field is validated or any request is
            // made.
            if(chosen.Count==0)throw new InvalidOperationException("Choose at least one allowed car.");
            // Practice minutes go back to seconds, so 90 becomes 5400. Damage is 100 whenever the
            // catalogue lacks damage support.
            var args=D("name",name.Text,"track_index",Selected(tracks).Value,
                "max_players",Integer(players,"Players",1,maximumPlayers),
                "track_name",S(Selected(tracks).Data,"track"),"track_layout",S(Selected(tracks).Data,"layout"),
                "practice_duration",Integer(duration,"Practice minutes",1,360)*60,
                "hours",planHours,
                "tod_hour",Integer(hour,"Hour",0,23),"tod_minute",Integer(minute,"Minute",0,59),
                "time_mult",Integer(multiplier,"Time speed",0,60),"no_lobby",privateLobby.IsChecked==true,"cycle",cycle.IsChecked==true,
                "penalties",penalties.IsChecked==true,"damage_pct",damageSupported?damageValue:100,
                "cars",chosen.ToArray(),"driver_password",driverPassword.Password,"admin_password",adminPassword.Password);
            // The combo values are added after the fixed keys and overwrite any key with the same
            // name.
            foreach(var item in combos)args[item.Key]=Selected(item.Value).Value;
            if(rotationOn){
                // Each stage looks up its catalogue track by its index as text, so that the name
                // and layout are sent with the index. First throws InvalidOperationException when
                // no catalogue track has that index.
                args["rotation"]=rotation.Select(x=>{var r=Rows(catalogue,"tracks").First(t=>S(t,"index")==Convert.ToString(x["track_index"]));return (object)D("track_index",x["track_index"],"track_name",S(r,"track"),"track_layout",S(r,"layout"),"cars",((HashSet<string>)x["cars"]).ToArray());}).ToArray();
                // Rotation minutes are checked, within 10 to 720, only while the rotation is on.
                args["rotate_minutes"]=Integer(rotateMinutes,"Rotation minutes",10,720);
            }
            return args;
        }

        /// <summary>
        /// Uploads the modded cars and tracks these settings use (main setup and every rotation
        /// stage) before the server starts. False means the upload failed and nothing is started.
        /// </summary>
        public async Task<bool> UploadMods(Dictionary<string,object> settings)
        {
            // The main settings count as the first stage, so their cars and track join those of
            // the rotation stages.
            var stages=new List<Dictionary<string,object>>{settings};
            stages.AddRange(Rows(settings,"rotation"));
            var ids=new HashSet<string>(stages.SelectMany(x=>Arr(x,"cars")).Select(Convert.ToString));
            // Track indexes are gathered as strings so they can be compared with the catalogue's
            // indexes as text.
            var indexes=new HashSet<string>(stages.Select(x=>S(x,"track_index")));
            var modCars=Rows(catalogue,"cars").Where(x=>B(x,"modded")&&ids.Contains(S(x,"id"))).Select(x=>S(x,"id")).ToArray();
            // Tracks are sent with their catalogue index values as they are, not as the strings
            // used for matching.
            var modTracks=Rows(catalogue,"tracks").Where(x=>B(x,"modded")&&indexes.Contains(S(x,"index"))).Select(x=>Val(x,"index")).ToArray();
            // When nothing modded is in use, no upload request is made and the start can go on.
            if(modCars.Length==0&&modTracks.Length==0)return true;
            owner.status.Text="Uploading mods to your server…";
            try{await owner.Call("cloud-hosting/upload",D("cars",modCars,"tracks",modTracks));}
            catch(InvalidOperationException ex){owner.status.Text=ex.Message;return false;}
            return true;
        }

        public async Task startCloudServer(int mine)
        {
            try
            {
                // The values are read first, so a validation error stops the start before any
                // request.
                var settings = values();
                var current = await owner.Call("cloud-hosting/mine", null);
                // A lobby in the running or starting phase counts as live and must be stopped
                // before new settings apply.
                var running = new[] { "running", "starting" }.Contains(S(Obj(Val(current, "lobby", null)), "phase", ""));
                // Cancelling returns early, and the finally block still clears both passwords.
                if (running && MessageBox.Show(owner,
                        "Apply these settings and restart your rented server? Connected drivers will need to rejoin. No extra credits are charged.",
                        "Apply server changes", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                    return;
                // Mods are uploaded before any stop, so a failed upload leaves a live server
                // running.
                if (!await uploadMods(settings)) return;

                if (running)
                {
                    owner.status.Text = "Stopping server to apply changes…";
                    await owner.Call("cloud-hosting/stop", null);
                    var stopped = false;
                    // The loop polls once a second, up to 60 times, about a minute. A stopping
                    // phase still counts as not yet down.
                    for (var attempt = 0; attempt < 60; attempt++)
                    {
                        current = await owner.Call("cloud-hosting/mine", null);
                        var phase = S(Obj(Val(current, "lobby", null)), "phase", "");
                        if (!new[] { "running", "starting", "stopping" }.Contains(phase))
                        {
                            stopped = true;
                            break;
                        }
                        await Task.Delay(1000);
                        // When another page has replaced this one, the loop returns quietly
                        // without starting the server.
                        if (mine != owner.generation) return;
                    }
                    if (!stopped)
                        throw new InvalidOperationException("The server is still stopping. Refresh status and start it once cleanup finishes.");
                }

                // Both a fresh start and a restart after the stop go through this one call with
                // the same settings.
                await owner.Call("cloud-hosting/start", settings);
            }
            finally
            {
                // The passwords are cleared on every exit, including cancels and exceptions, so
                // they must be typed again for each start.
                driverPassword.Clear();
                adminPassword.Clear();
            }
            // This point is reached only after the start call returns. Early returns and
            // exceptions skip the message and the refresh.
            owner.status.Text = "Starting rented server · no extra credits charged";
            await refresh();
        }

        public async Task saveProfile()
        {
            // values() runs before Act is entered, so its validation exceptions are thrown from
            // this method.
            await owner.Act("cloud-hosting/save", values(), "Cloud hosting profile saved", false);
        }

        public async Task stopCloudServer()
        {
            // After the stop call, the status is refreshed so the buttons match the new phase.
            await owner.Act("cloud-hosting/stop", null, "Server stopped · rental retained until expiry", false);
            await refresh();
        }

        public async Task refreshCloud()
        {
            await refresh();
        }

        public async Task testCloudServer()
        {
            await owner.Act("cloud-hosting/selftest", null, "Cloud validation started · refresh status after a minute", false);
            await refresh();
        }

        async Task runCloudSelfTest()
        {
            await owner.Act("cloud-hosting/selftest", null, "Validation started", false);
            await refresh();
        }
    }
    #endregion
}
