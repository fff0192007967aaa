/*
 * Builds the cloud hosting page of the Garage window, where a user sets up a lobby, sees a price
 * quote, and rents, starts or stops a VPS server through the cloud-hosting calls. The page is
 * built top to bottom in one async pass: network status, then wallet, then VPS status, then
 * catalog and the saved profile, returning early whenever hosting can't go ahead. After each
 * await, mine is compared with generation so an outdated build stops. All form controls feed one
 * values closure, which the quote, rent and profile-save calls share, and buttons rebuild the page
 * by calling CloudHostingPage again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window
{
    /// <summary>
    /// mine is the generation this build started under; each comparison with generation after an
    /// await lets a build that has been overtaken stop instead of adding controls.
    /// </summary>
    async Task CloudHostingPage(int mine)
    {
        WrapPanel nav = Bar(page);
        // Handlers rebuild with the current generation rather than mine, so a click made after
        // later rebuilds still passes the checks at each await.
        nav.Children.Add(Btn("On VPS", async delegate { await CloudHostingPage(generation); }, !hostOnThisPC));
        nav.Children.Add(Btn("On this PC", async delegate { Go(Pages.Hosting); }, hostOnThisPC));
        // With local hosting chosen, the nav bar stays and the rest of the page comes from
        // LocalHostingPage with the same token.
        if (hostOnThisPC)
        {
            await LocalHostingPage(mine);
            return;
        }
        Dictionary<string, object> networkStatus = await Call("cloud-hosting");
        if (mine != generation) return;
        page.Children.Add(Text("Rent a server", 28, true));
        TextBlock intro = Text("The dedicated server runs on the rented VPS. Your PC is only the control panel, and the lobby continues when Garage closes.", 14, false);
        intro.TextWrapping = TextWrapping.Wrap;
        page.Children.Add(intro);
        WrapPanel connection = Bar(page);
        connection.Children.Add(Text("Uses your EVO Garage account connection", 14, false));
        connection.Children.Add(Btn("Account", async delegate
        {
            var form = Login(null, generation);
            await form.Show();
            if (form.OK) await CloudHostingPage(generation);
        }, false));
        // An empty url in the network status means no lobby server is connected, so the page
        // offers only the account link and stops before any wallet, status or form calls.
        if (S(networkStatus, "url", "") == "")
        {
            page.Children.Add(Text("The account server is available. The separate lobby server still needs to be deployed and connected before hosting is enabled.", 14, false));
            page.Children.Add(Btn("Open account", async delegate { await BrowserPage(true, generation); }, false));
            return;
        }
        // A signed-out user gets the sign-in button, but the page keeps going, so status and the
        // form still render.
        bool signedIn = B(Obj(Val(networkStatus, "account")), "signed_in");
        if (!signedIn) page.Children.Add(Btn("Sign in to host a lobby", async delegate
        {
            AuthPage a = new AuthPage(Pages.Hosting); a.Show();
        }, true));
        // wallet stays an empty dictionary when not signed in, so the later available and operator
        // checks find no keys.
        Dictionary<string, object> wallet = new Dictionary<string, object>();

        StackPanel access = Card(page, "EVO credits");
        if (signedIn)
        {
            wallet = await Call("account/wallet");
            if (mine != generation) return;
            // The heading shows the balance when available is set, otherwise the server's message.
            access.Children.Add(Text(B(wallet, "available") ? S(wallet, "balance") + " credits available" : S(wallet, "message"), 20, true));
        }
        else access.Children.Add(Text("Sign in to see your credits and server rentals.", 14, false));
        access.Children.Add(Text("Credits are granted by an administrator. Payments are not enabled. Server time starts when startup is confirmed; a failed start returns the held credits.", 13, false));

        StackPanel availability = Card(page, "Server status");
        TextBlock vpsStatus = Text("Checking the VPS lobby service…", 14, false);
        availability.Children.Add(vpsStatus);
        StackPanel currentRental = new StackPanel();
        availability.Children.Add(currentRental);
        Dictionary<string, object> cloudStatus = await Call("cloud-hosting/status");
        if (mine != generation) return;
        // An unavailable phase ends the page here with the status message, the user's existing
        // rental if the wallet is available, and a refresh button; the catalog and form are never
        // loaded.
        if (S(cloudStatus, "phase") == "unavailable")
        {
            vpsStatus.Text = S(cloudStatus, "message");
            if (signedIn && B(wallet, "available"))
            {
                Dictionary<string, object> current = await Call("cloud-hosting/mine");
                if (mine != generation) return;
                Dictionary<string, object> own = Obj(Val(current, "rental"));
                // A non-empty rental object is shown as status and credits, with its reason only
                // when that is non-empty.
                if (own.Count > 0)
                {
                    availability.Children.Add(Text("Your rental · " + S(own, "status") + " · " + S(own, "credits") + " credits", 16, true));
                    if (S(own, "reason") != "") availability.Children.Add(Text(S(own, "reason"), 14, false));
                }
                availability.Children.Add(Text("Existing ownership and credit holds remain on the account server. Refunds wait for confirmed game-server cleanup.", 13, false));
            }
            availability.Children.Add(Text("The VPS runtime and its private account-server connection must be installed before hosting is enabled.", 14, false));
            availability.Children.Add(Btn("Refresh status", async delegate { await CloudHostingPage(generation); }, false));
            return;
        }
        Dictionary<string, object> catalog = await Call("cloud-hosting/catalog");
        if (mine != generation) return;
        int maximumPlayers = (int)N(catalog, "max_players", 12);
        // The saved hosting profile comes from the first network status reply, not a separate
        // call, and pre-fills every field below.
        Dictionary<string, object> profile = Obj(Val(networkStatus, "profile"));

        StackPanel setup = Card(page, "Create your lobby");
        WrapPanel details = Bar(setup);
        TextBox lobbyName = Input("Lobby name", S(profile, "name"));
        Field(details, "Lobby name", lobbyName, 360);
        Choice track = Select("Cloud lobby track", Rows(catalog, "tracks").Select(delegate(Dictionary<string, object> item) { return new Choice(S(item, "index"), S(item, "label")); }), Val(profile, "track_index"));
        Field(details, "Track / layout", track, 400);
        TextBox players = Input("Player limit", S(profile, "max_players"));
        Field(details, "Players", players, 150);
        // practice_duration is kept in seconds and shown in minutes: the default 3600 shows as 60,
        // and 5400 shows as 90.
        TextBox duration = Input("Practice minutes", (N(profile, "practice_duration", 3600) / 60).ToString("0"));
        Field(details, "Practice · minutes", duration, 150);
        // planHours comes from the status reply, default 720, and is sent with every values()
        // result; the plan line shows plan_credits, default "10".
        int planHours = (int)N(cloudStatus, "plan_hours", 720);
        setup.Children.Add(Text("Hosting plan: " + S(cloudStatus, "plan_credits", "10") + " EVO credits for 30 days. No automatic renewal.", 14, true));
        TextBox hour = Input("Time of day", S(profile, "tod_hour"));
        Field(details, "Time · hour", hour, 150);
        TextBox minute = Input("Minute", S(profile, "tod_minute"));
        Field(details, "Minute", minute, 150);
        TextBox multiplier = Input("Time multiplier", S(profile, "time_mult"));
        Field(details, "Time speed · 0 freezes", multiplier, 180);
        Dictionary<string, object> options = Obj(Val(catalog, "options"));
        Dictionary<string, ComboBox> combos = new Dictionary<string, ComboBox>();
        // Each option combo is filled from the catalog options and preselected from the profile;
        // combos keeps them under the option name so values() writes each choice back under the
        // same key.
        foreach (string option in new string[] { "weather", "weather_behaviour", "grip", "tuning" })
        {
            ComboBox select = Strings(option, Arr(options, option), Val(profile, option));
            combos[option] = select;
            Field(details, option.Replace('_', ' '), select, 240);
        }
        CheckBox privateLobby = Check("Private · hide from public list", B(profile, "no_lobby"));
        CheckBox cycle = Check("Repeat practice session", B(profile, "cycle"));
        CheckBox penalties = Check("Track-cut penalties", B(profile, "penalties"));
        WrapPanel toggles = Bar(setup);
        toggles.Children.Add(privateLobby);
        toggles.Children.Add(cycle);
        toggles.Children.Add(penalties);

        StackPanel passwords = (StackPanel)Section(setup, "Optional passwords").Content;
        PasswordBox driverPassword = new PasswordBox();
        PasswordBox adminPassword = new PasswordBox();
        Field(passwords, "Driver password", driverPassword, 340);
        Field(passwords, "Admin password", adminPassword, 340);
        passwords.Children.Add(Text("Passwords are used for this lobby and are not saved in your hosting profile.", 12, false));

        StackPanel cars = (StackPanel)Section(setup, "Allowed stock cars").Content;
        // selectedCars is the one set of allowed car ids shared by the stock and modded boxes,
        // starting from the profile's saved cars.
        HashSet<string> selectedCars = new HashSet<string>(Arr(profile, "cars").Select(Convert.ToString));
        HashSet<string> stockIds = new HashSet<string>(Rows(catalog, "cars").Where(delegate(Dictionary<string, object> item) { return B(item, "stock"); }).Select(delegate(Dictionary<string, object> item) { return S(item, "id"); }));
        // The all-stock box starts checked when the profile lists no cars or lists every stock id;
        // an empty stock list is also a subset, so it is checked then too.
        CheckBox allCars = Check("Allow all stock cars", selectedCars.Count == 0 || stockIds.IsSubsetOf(selectedCars));
        cars.Children.Add(allCars);
        StackPanel carList = new StackPanel();
        ScrollViewer scroller = new ScrollViewer();
        scroller.Content = carList;
        scroller.MaxHeight = 260;
        scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        cars.Children.Add(scroller);
        // Each stock box adds or removes its id in selectedCars on click, keeping the set in line
        // with the boxes.
        foreach (Dictionary<string, object> item in Rows(catalog, "cars").Where(delegate(Dictionary<string, object> row) { return B(row, "stock"); }))
        {
            string identifier = S(item, "id");
            CheckBox box = Check(S(item, "name"), selectedCars.Contains(identifier));
            carList.Children.Add(box);
            box.Click += delegate
            {
                if (box.IsChecked == true) selectedCars.Add(identifier);
                else selectedCars.Remove(identifier);
            };
        }
        // Checking all cars only disables the stock list; ticked stock ids stay in selectedCars
        // and are still sent in cars, while car_selection becomes "all".
        carList.IsEnabled = !allCars.IsChecked.GetValueOrDefault();
        allCars.Click += delegate { carList.IsEnabled = !allCars.IsChecked.GetValueOrDefault(); };

        StackPanel modded = Card(setup, "Modded cars on the VPS");
        modded.Children.Add(Text("Choose the mods allowed in this lobby. Joining players need the same car packages and track installed. Stock cars can be disabled above for a mods-only lobby.", 13, false));
        // Non-stock rows go to the modded card, whose boxes the all-cars toggle does not disable.
        List<Dictionary<string, object>> moddedCars = Rows(catalog, "cars").Where(delegate(Dictionary<string, object> item) { return !B(item, "stock"); }).ToList();
        if (moddedCars.Count == 0) modded.Children.Add(Text("No car mods have been installed on the VPS yet.", 13, false));
        foreach (Dictionary<string, object> item in moddedCars)
        {
            string identifier = S(item, "id");
            CheckBox box = Check(S(item, "name"), selectedCars.Contains(identifier));
            modded.Children.Add(box);
            box.Click += delegate
            {
                if (box.IsChecked == true) selectedCars.Add(identifier);
                else selectedCars.Remove(identifier);
            };
        }

        // values() reads the whole form on each call, so every request sends the current state;
        // text fields are sent trimmed but unparsed.
        Func<Dictionary<string, object>> values = delegate()
        {
            double amount;
            // A duration that fails to parse leaves amount at 0, giving "0"; "45" gives 2700 and
            // "1.5" gives 90.
            double.TryParse(duration.Text.Trim(), out amount);
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["name"] = lobbyName.Text.Trim();
            data["track_index"] = S(track.Chosen, "value");
            data["car_selection"] = allCars.IsChecked == true ? "all" : "custom";
            // Sorting makes the array independent of the set's order, so the same selection
            // serializes to the same JSON and the repeat check in refreshHosting can match it.
            data["cars"] = selectedCars.OrderBy(delegate(string value) { return value; }).ToArray();
            data["max_players"] = players.Text.Trim();
            data["practice_duration"] = Math.Round(amount * 60).ToString("0");
            data["tod_hour"] = hour.Text.Trim();
            data["tod_minute"] = minute.Text.Trim();
            data["time_mult"] = multiplier.Text.Trim();
            data["no_lobby"] = privateLobby.IsChecked == true;
            data["cycle"] = cycle.IsChecked == true;
            data["penalties"] = penalties.IsChecked == true;
            // Convert.ToString turns a null SelectedItem into an empty string.
            foreach (KeyValuePair<string, ComboBox> option in combos) data[option.Key] = Convert.ToString(option.Value.SelectedItem);
            data["plan_hours"] = planHours;
            return data;
        };
        Button start = null;
        Button rent = null;
        Button stop = null;
        Button operatorCheck = null;
        Dictionary<string, object> rentalOwned = new Dictionary<string, object>();
        TextBlock price = Text("", 16, true);
        access.Children.Add(price);
        string purchaseId;
        Func<Task> refreshHosting = null;
        // Compares the serialized form with lastHostingRequest, a field kept between builds, and
        // skips the quote call when nothing changed; it writes to rent, start and stop, so it must
        // not run before those are assigned.
        refreshHosting = async delegate()
        {
            string raw = new JavaScriptSerializer().Serialize(values());
            if (raw == lastHostingRequest) return;
            lastHostingRequest = raw;
            Dictionary<string, object> quote = await Call("cloud-hosting/quote", values(), true);
            // A missing reply hands over to ServerPage with this build's generation.
            if (IsMissing(quote)) { await ServerPage(mine); return; }
            // Clearing lastHostingRequest on an empty reply makes the next call with the same form
            // send the quote again instead of being skipped.
            if (quote == null || quote.Count == 0) { lastHostingRequest = ""; return; }
            string lease = S(quote, "rental_id") == "" ? "" : "; current lease " + S(quote, "rental_hours") + " hours";
            price.Text = S(quote, "message") + lease;
            rent.Content = "Create server · " + S(quote, "charge");
            // Rent needs an available quote, no active owned rental, an adjustable rental if one
            // exists, and a cancelled server if one exists; a quote with rental_id set and
            // adjustable false keeps it disabled.
            rent.IsEnabled = B(quote, "available") && !B(rentalOwned, "active") && (S(quote, "rental_id") == "" || B(quote, "adjustable")) && (S(quote, "server_id") == "" || S(quote, "status") == "cancelled");
            start.Content = B(rentalOwned, "started") ? "Start / resume" : "Start rented server";
            // Start follows the owned rental's active flag or the quote's resumable flag; stop
            // follows only running.
            start.IsEnabled = B(rentalOwned, "active") || B(quote, "resumable");
            stop.IsEnabled = B(rentalOwned, "running");
        };
        WrapPanel actions = Bar(setup);
        purchaseId = Guid.NewGuid().ToString("N");
        rent = Btn("Create server · 10 credits", async delegate
        {
            // The passwords go with the create request only, so they stay out of quotes and the
            // saved profile.
            Dictionary<string, object> settings = values();
            settings["driver_password"] = driverPassword.Password;
            settings["admin_password"] = adminPassword.Password;
            Dictionary<string, object> result = await Call("cloud-hosting/rent", settings);
            if (IsMissing(result)) { await ServerPage(mine); return; }
            // An empty reply shows a message chosen by can("host") and leaves the page unchanged;
            // only an ok reply rebuilds the page.
            if (result == null || result.Count == 0) { toast(can("host") ? "The hosting network is still updating. Your credits were not charged." : "Log in again (the network may have restarted)."); return; }
            toast(S(result, "message"));
            if (B(result, "ok")) await CloudHostingPage(generation);
        }, true);
        // Rent stays disabled until refreshHosting has a quote.
        rent.IsEnabled = false;
        actions.Children.Add(rent);
        start = Btn("Start rented server", async delegate
        {
            // A rental not yet started but tied to a race number first shows the RaceConflict
            // dialog, and a false result cancels the start.
            if (!B(rentalOwned, "started") && S(rentalOwned, "race_number") != "")
            {
                var check = RaceConflict(S(rentalOwned, "race_number"));
                if (!await check.Show()) return;
            }
            if (serverStatus.Content == "Existing / External Server" && runner.Proc == null && !await ConfirmAdopt(this)) return;
            // The start request task goes to StartRun with its progress text rather than being
            // awaited here.
            StartRun(Call("cloud-hosting/start", null, true), false, "Starting your cloud lobby…");
        }, false);
        start.IsEnabled = false;
        actions.Children.Add(start);
        actions.Children.Add(Btn("Save hosting profile", async delegate { await Call("cloud-hosting/profile", values()); }, false));
        stop = Btn("Stop rented server", async delegate
        {
            // Only a Yes answer sends the stop request, which goes through StartRun like start.
            MessageBoxResult choice = Ask("Stop your rented cloud server now? The rental remains owned by you and can be resumed later.");
            if (choice == MessageBoxResult.Yes) StartRun(Call("cloud-hosting/stop", null, true), false, "Stopping your cloud lobby…");
        }, false);
        stop.IsEnabled = false;
        actions.Children.Add(stop);
        actions.Children.Add(Btn("Refresh status", async delegate { await CloudHostingPage(generation); }, false));
        operatorCheck = Btn("Validate cloud server", async delegate
        {
            Dictionary<string, object> result = await Call("cloud-hosting/operator", null, true);
            if (IsMissing(result)) { await ServerPage(mine); return; }
            if (result == null || result.Count == 0) { toast(can("host") ? "The hosting network is still updating. Your operator check did not run." : "Log in again (the network may have restarted)."); return; }
            toast(S(result, "message"));
        }, false);
        // The operator button is added only when the wallet marks the user as operator, and
        // enabled only if also signed in.
        operatorCheck.IsEnabled = signedIn && B(wallet, "operator");
        if (B(wallet, "operator")) actions.Children.Add(operatorCheck);
        // The first quote runs last, once every button it updates exists.
        await refreshHosting();
    }
}
