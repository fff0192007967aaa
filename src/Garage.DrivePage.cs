/*
 * Builds the Drive page from the backend's "drive" reply and the player's selection in pick: car
 * and track cards, then an options card with Session, Tuning and Assists tabs, then a status line
 * with launch buttons. Each await is followed by a check of the mine token against generation, so
 * a build that a newer one has replaced stops before it touches the page. Edits go into pick, or
 * into driveGearingDraft for final drive, and a DriveContext shares the panels and status controls
 * with the helper handlers. Drive and Join send a copy of pick to "drive/start".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

public partial class Garage : Window
{
    async Task DrivePage(int mine)
    {
        var o = await Call("drive");
        // If generation has moved on while the reply was awaited, a newer build owns the page, so
        // this one returns without adding anything.
        if (mine != generation) return;
        // pick is seeded from the backend only on the first load, when driveData is still null;
        // later rebuilds keep the player's unsaved choices in pick.
        if (this.driveData == null) this.pick = Obj(Val(o, "pick"));
        this.driveData = o;
        // Any via other than "sp" counts as online here, while viaServer below is true only for exactly
        // "server".
        var online = S(this.pick, "via", "sp") != "sp";
        UpdateModeSwitch("Drive");
        PageTitle(online ? "Online session" : "Single player",
                  online ? "Join your chosen server with the car below."
                     : "Pick a car and track, set up the session and drive.");
        // --- car / track cards ---
        var cards = new StackPanel(); var options = new StackPanel();
        this.page.Children.Add(Split(cards, options, 300));
        var carRows = Rows(o, "cars"); var trackRows = Rows(o, "tracks");
        // Falls back from the car whose id matches pick, to the first listed car, to an empty
        // dictionary, so the S lookups below get their defaults instead of null.
        var car = carRows.FirstOrDefault(r => S(r, "id") == S(pick, "car")) ?? carRows.FirstOrDefault() ?? D();
        // A track matches only when both its index and its custom_track equal pick's; a missing
        // index reads as 0 on either side.
        var track = trackRows.FirstOrDefault(r => (int)N(pick, "track_index", 0) == (int)N(r, "index", 0)
                                              && S(r, "custom_track") == S(pick, "custom_track")) ?? trackRows.FirstOrDefault() ?? D();
        // Drive acts on whatever is selected in the pickers — keep the selection in
        // step with the cards.
        pick["car"] = S(car, "id");
        pick["track_index"] = (int)N(track, "index", 0);
        pick["custom_track"] = S(track, "custom_track");

        // Always-visible car and track cards.
        var info = new StackPanel(); cards.Children.Add(info);
        Func<string, Dictionary<string, object>, string, StackPanel> heroCard = HeroCard;
        // Online switches the track card to the chosen server's track and layout.
        bool viaServer = S(pick, "via", "sp") == "server";
        // A server pick has no track row to show, so a label-only row is built from the server
        // fields, for example track A with layout B gives "A · B", and no layout gives just "A".
        var shownTrack = viaServer ? D("label",
            S(pick, "server_track", "Choose a server")
            + (S(pick, "server_layout", "") == "" ? "" : " · " + S(pick, "server_layout", ""))) : track;
        var carText = heroCard("Car", car, "Cars");
        var trackText = heroCard(viaServer ? "Server track"
                                     : "Track", shownTrack,
            viaServer ? "Online lobbies" : "Tracks");
        info.Children.Add(carText);
        info.Children.Add(trackText);
        // Thumbnails load one after the other. The server track card gets none because its row
        // carries no track id.
        await LoadThumbnail(carText, D("preset", S(car, "id", "")), mine);
        if (!viaServer) await LoadThumbnail(trackText,
            D("track", S(track, "track", "")), mine);
        // The thumbnail awaits may have let a newer build start, so the token is checked again
        // before more controls are added.
        if (mine != generation) return;

        // Tuning is beside the car and track preview.
        var form = Card(options);
        var secTabs = Bar(form); secTabs.Margin = new Thickness(0, 0, 0, 24);
        var session = new StackPanel { MinHeight = 310 };
        var tuning = new StackPanel { Visibility = System.Windows.Visibility.Collapsed };
        var assists = new StackPanel { MinHeight = 310, Visibility = System.Windows.Visibility.Collapsed };
        form.Children.Add(session); form.Children.Add(tuning); form.Children.Add(assists);
        // The context hands these panels, the car and the token to the assists loader, the livery
        // loader and the status poll.
        var context = new DriveContext { car = car, session = session, tuning = tuning, assists = assists, garage = this, mine = mine };
        var sectionButtons = new Dictionary<string, RadioButton>();
        foreach (var sec in new[] { "Session", "Tuning", "Assists" })
        {
            var b = new RadioButton { Content = sec, GroupName = "DriveOptions", Style = (Style)Resources["DriveTab"] };
            AutomationProperties.SetName(b, sec);
            sectionButtons[sec] = b;
            secTabs.Children.Add(b);
            string section = sec;
            // Shows only the panel for the checked tab and records it in driveSection, which
            // selects the same tab again when the page is rebuilt.
            b.Checked += delegate(object s, RoutedEventArgs e) {
                driveSection = section;
                session.Visibility = section == "Session"
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                tuning.Visibility = section == "Tuning"
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                assists.Visibility = section == "Assists"
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                page.UpdateLayout();
            };
            // The Assists tab loads the driver's assists each time it is opened.
            if (sec == "Assists") b.Checked += new AssistsLoader { drive = context, section = sec }.OnClick;
        }
        tuning.Children.Add(Text("Vehicle tuning", 20, true));
        var liverySection = Section(tuning, "Paint and livery");
        var liveryCard = (StackPanel)liverySection.Content; context.liveryCard = liveryCard;
        liveryCard.Children.Add(Text("Load this car’s available paints when you want to change its livery.", 12, false));
        liveryCard.Children.Add(Btn("Load available paints", context.LoadLivery, false));
        // --- suspension protection ---
        var suspensionSection = Section(tuning, "Suspension protection");
        var suspensionCard = (StackPanel)suspensionSection.Content;
        try
        {
            // Any failure in this block, from the call or from building the controls, is shown as
            // a message in the card and does not stop the rest of the page.
            var suspension = await Call("suspension",
                D("model", S(car, "model", "")));
            if (mine != generation) return;
            var cb = Check("Unbreakable suspension", B(suspension, "enabled"));
            // The box can be read but not changed when the car is unsupported or the game is
            // running.
            cb.IsEnabled = B(suspension, "supported") && !B(suspension, "running");
            suspensionCard.Children.Add(cb);
            suspensionCard.Children.Add(Text("Applies to " + S(car, "label", "")
                             + " on next launch. Existing damage is not repaired.", 12, false));
            cb.Click += async delegate
            {
                bool wanted = cb.IsChecked == true;
                // The model sent falls back from display_model to model when the car has no
                // display model.
                var reply = await Call("suspensionsub", D("enabled", wanted,
                    "model", S(car, "display_model", S(car, "model", "")),
                    "tyre_model", S(car, "tyre_model", ""),
                    "display_tyre_model", S(car, "display_tyre_model", "")));
                // When the backend does not confirm the change, the box is set back so it shows
                // the stored state again.
                if (B(reply, "ok")) Note(D("ok", wanted));
                else cb.IsChecked = !wanted;
            };
        }
        catch (Exception e) { suspensionCard.Children.Add(Text(e.Message, 12, false)); }

        // Single player has a dedicated final-drive control. Online shows its own
        // session controls instead.
        if (S(pick, "via", "sp") != "sp")
        {
            // Online picks get the server controls in the Session panel and skip the single-player
            // final drive and session setup.
            await ChooseServerInner(session, o, mine);
        }
        else
        {
            var driveCard = (StackPanel)Section(tuning, "Final drive · single player").Content;
            var drive = await Call("finaldrive", D("model", S(car, "model", "")));
            if (mine != generation) return;
            var speeds = Obj(Val(drive, "speeds"));
            if (B(drive, "supported"))
            {
                double defaultRatio = N(drive, "original", 0);
                driveCard.Children.Add(Text("Default final drive: "
                                     + defaultRatio.ToString("0.000", CultureInfo.InvariantCulture), 14, true));
                // The draft keeps unsaved edits across rebuilds of the same model. A different
                // model replaces it with the backend's values, with a ratio of 3.5 when none is
                // sent.
                if (S(driveGearingDraft, "model", "") != S(car, "model", ""))
                    driveGearingDraft = D("model", S(car, "model", ""),
                        "enabled", B(drive, "enabled"), "ratio", N(drive, "ratio", 3.5));
                var enabled = Check("Use custom final drive for this car", B(driveGearingDraft, "enabled"));
                driveCard.Children.Add(enabled);
                enabled.Click += delegate { driveGearingDraft["enabled"] = enabled.IsChecked == true; };
                // The slider runs from 0.5 to 8 in steps of 0.01 and writes each move into the
                // draft.
                var ratio = Slide(driveCard, "Final-drive ratio", N(driveGearingDraft, "ratio", 3.5), 0.5, 8, 0.01,
                    value => driveGearingDraft["ratio"] = value);
                // Stores the value the slider actually shows, so the draft and the control agree
                // before any move.
                driveGearingDraft["ratio"] = ratio.Value;
                if (B(speeds, "available"))
                {
                    driveCard.Children.Add(Text("Theoretical top speed by gear", 14, true));
                    var speedRows = Rows(speeds, "gears");
                    var table = Table(driveCard, new List<Dictionary<string, object>>(), "gear", "ratio", "default_speed", "selected_speed");
                    table.Columns[0].Header = "Gear"; table.Columns[0].Width = new DataGridLength(60);
                    table.Columns[1].Header = "Ratio"; table.Columns[1].Width = new DataGridLength(80);
                    table.Columns[2].Header = "Default (km/h)";
                    table.Columns[3].Header = "Selected (km/h)";
                    Action updateSpeeds = delegate {
                        double selected = ratio.Value;
                        foreach (var item in speedRows)
                            item["selected_speed"] = N(item, "default_speed", 0) * defaultRatio / selected;
                        // The rows are changed in place, so the grid only shows the new values
                        // after ItemsSource is cleared and set again.
                        table.ItemsSource = null; table.ItemsSource = speedRows;
                    };
                    ratio.ValueChanged += delegate { updateSpeeds(); };
                    updateSpeeds();
                    driveCard.Children.Add(Text("At " + N(speeds, "rpm", 0).ToString("N0", CultureInfo.InvariantCulture)
                                  + " rpm using " + S(speeds, "axle", "") + " " + S(speeds, "tyre", "")
                                  + " tyres. Selected speeds preview the slider value. Actual speeds depend on drag, wheel slip and setup changes."
                                  + (B(speeds, "awd") ? " AWD estimates use the rear tyre reference." : ""), 12, false));
                }
                else driveCard.Children.Add(Text("Gear-speed estimates unavailable: " + S(speeds, "reason", "Missing car data."), 12, false));
                // All gearing controls are locked while the game is running.
                enabled.IsEnabled = !B(drive, "running"); ratio.IsEnabled = !B(drive, "running");
                driveCard.Children.Add(Text("Higher = shorter gearing and more acceleration; lower = longer gearing. Save, close EVO, then press Drive. Original files are restored after EVO closes. Online joins are blocked while active.", 12, false));
                var save = Btn("Save final drive", async delegate
                {
                    var result = await Call("savefinaldrive", D("enabled", enabled.IsChecked == true,
                        "model", S(car, "model", ""), "ratio", ratio.Value));
                    // On success the draft is cleared, so the next build reads the saved values
                    // back from the backend.
                    if (B(result, "ok")) { driveGearingDraft.Clear(); Note(result); }
                }, true);
                save.IsEnabled = !B(drive, "running"); driveCard.Children.Add(save);
                if (B(drive, "running")) driveCard.Children.Add(Text("Close EVO before changing gearing.", 12, false));
            }
            else driveCard.Children.Add(Text(S(drive, "reason", "This car does not support final-drive adjustment."), 12, false));

            // --- session ------------------------------------------------------
            session.Children.Add(Text("Session", 20, true));

            var sessionBar = Bar(session);
            var modes = Arr(o, "game_modes");
            // Changing the session type rebuilds the whole page through ModeChanged, so every
            // mode-dependent control below matches the new type.
            var sessionType = BindChoice(sessionBar, "Session type", "game_mode", modes, "PRACTICE");
            sessionType.SelectionChanged += ModeChanged;
            bool practice = S(pick, "game_mode", "PRACTICE") == "PRACTICE";
            var duration = BindNumber(sessionBar, "Duration (minutes)", "duration_min", 90, 1, 600);
            // The parent is hidden instead of the box itself, so the field's label disappears
            // along with it.
            var durationField = (FrameworkElement)duration.Parent;
            var extended = Check("Long practice · 10 hours", B(pick, "no_time_limit"));
            extended.Visibility = practice ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            session.Children.Add(extended);
            Action showDuration = delegate {
                practice = S(pick, "game_mode", "PRACTICE") == "PRACTICE";
                extended.Visibility = practice ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // Duration is hidden only when the session is practice and long practice is
                // checked; every other case shows it.
                durationField.Visibility = !practice || extended.IsChecked != true
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            };
            showDuration();
            // pick is updated before showDuration runs, so the visibility follows the new choice.
            extended.Click += delegate { pick["no_time_limit"] = extended.IsChecked == true; showDuration(); };

            var conditionsTitle = Text("Conditions", 17, true); conditionsTitle.Margin = new Thickness(0, 16, 0, 4); session.Children.Add(conditionsTitle);
            var conditions = Bar(session); conditions.MaxWidth = 800;
            BindChoice(conditions, "Weather", "weather", Arr(o, "weather"), "CLEAR");
            BindChoice(conditions, "Track grip", "grip", new object[] { "OPTIMUM", "FAST", "GREEN" }, "OPTIMUM");
            // Offers the hours 0 to 23, with 13 as the default.
            BindChoice(conditions, "Time of day (hour)", "tod_hour", Enumerable.Range(0, 24).Cast<object>(), 13);
            BindChoice(conditions, "Time speed", "time_mult", new object[] { 1, 2, 4, 6, 12, 24, 48 }, 1);

            var ai = Bar(session);
            // Race and AI settings are built only when the session type is not practice.
            if (S(pick, "game_mode", "PRACTICE") != "PRACTICE")
            {
                var roster = Text("Race and opponents", 17, true); ai.Children.Add(roster); roster.Width = 600;
                BindNumber(ai, "AI opponents", "num_opponents", 10, 0, 63);
                BindNumber(ai, "AI minimum skill", "skill_min", 80, 0, 100);
                BindNumber(ai, "AI maximum skill", "skill_max", 95, 0, 100);
                BindChoice(ai, "AI aggressiveness", "aggressiveness", Arr(o, "aggressiveness"), "Safe");
                // A missing single_make counts as true. A stored value counts as true only when it
                // equals the boolean true.
                var single = Check("Single make race", Val(pick, "single_make", true).Equals(true));
                session.Children.Add(single);
                single.Click += delegate {
                    var want = single.IsChecked == true;
                    // The click is undone at once. The new state and pick change only when the
                    // player confirms with OK, and Cancel leaves both as they were.
                    single.IsChecked = !want;
                    ShowYesNoDialog(
                        want ? "Use single-make AI only?" : "Use mixed AI grid?",
                        want ? "EVO will fill AI cars with the selected car model where available."
                             : "EVO can use varied AI car models.",
                        "OK", delegate { single.IsChecked = want; pick["single_make"] = want; });
                };
                BindChoice(ai, "Race length type", "race_type", new object[] { "LAPS", "TIME" }, "LAPS");
                BindNumber(ai, "Race laps", "race_laps", 10, 1, 999);
                BindNumber(ai, "Race minutes", "race_minutes", 20, 1, 600);
                BindNumber(ai, "Starting position · 0 = automatic", "starting_position", 0, 0, 64);
                // A race weekend adds its own practice, qualifying and warmup lengths.
                if (S(pick, "game_mode", "") == "RACE_WEEKEND")
                {
                    BindNumber(ai, "Practice minutes", "practice_min", 10, 0, 600);
                    BindNumber(ai, "Qualifying minutes", "quali_min", 15, 0, 600);
                    BindNumber(ai, "Warmup minutes", "warmup_min", 10, 0, 600);
                }
            }
        }

        // --- ACTION BAR ---------------------------------------------------
        var act = new Grid { Margin = new Thickness(0, 22, 0, 0) };
        act.ColumnDefinitions.Add(new ColumnDefinition());
        act.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        form.Children.Add(new Border { Height = 1, Background = Brush("Line"), Margin = new Thickness(0, 18, 0, 0) });
        form.Children.Add(act);
        var launchButtons = new WrapPanel {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The buttons sit in the auto-width second column, and the status text fills the first.
        Grid.SetColumn(launchButtons, 1); act.Children.Add(launchButtons);
        var cancel = Btn("Cancel launch", Cancel, false);
        // Cancel stays hidden until the status poll shows it while a launch is pending.
        cancel.Visibility = System.Windows.Visibility.Collapsed;
        launchButtons.Children.Add(cancel);
        var go = Btn(S(pick, "via", "sp") == "sp" ? "Drive" : "Join session", BeginDrive, true);
        go.MinWidth = 145; go.FontSize = 16; go.Margin = new Thickness(8, 0, 0, 0);
        launchButtons.Children.Add(go);
        var state = Text("Ready when you are.", 13, false);
        state.Foreground = Brush("Dim"); state.Margin = new Thickness(0, 0, 18, 0);
        state.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        act.Children.Add(state);
        // RefreshStatus updates the status text and the cancel button while a launch is pending or
        // the game exits.
        context.cancel = cancel; context.state = state;
        // Polls RefreshStatus with an interval argument of 2. Setting the restored tab as checked
        // then also fires that tab's Checked handlers, including the assists load.
        Poll(context.RefreshStatus, 2); // launch confirmation / exit
        // Restore the last selected options tab.
        sectionButtons[sectionButtons.ContainsKey(driveSection) ? driveSection : "Session"].IsChecked = true;
    }
    async Task Cancel() {
        // Asks the backend to cancel a pending launch and reports it as "Launch cancelled".
        await Act("drive/cancel", null, "Launch cancelled", false);
    }

    async Task BeginDrive() {
        // Takes keyboard focus off any edit field before pick is copied.
        Keyboard.ClearFocus();
        // Sends a shallow copy of pick, so the request has its own dictionary of the current
        // top-level choices.
        await Act("drive/start", new Dictionary<string, object>(pick), "Starting EVO session…", false);
    }

    /// <summary>
    /// A car or track card: the kicker above a tile that shows the picture and the name and
    /// opens target. LoadThumbnail fills the picture, the first child of the tile's content.
    /// </summary>
    StackPanel HeroCard(string kicker, Dictionary<string, object> row, string target)
    {
        var card = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        var top = Text(kicker, 12, true); top.Foreground = Brush("Accent"); card.Children.Add(top);
        var content = new StackPanel();
        // The picture starts collapsed and appears only once LoadThumbnail finds a file.
        content.Children.Add(new System.Windows.Controls.Image { MaxHeight = 140, Stretch = System.Windows.Media.Stretch.Uniform,
            Visibility = System.Windows.Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 8) });
        content.Children.Add(Text(S(row, "label", ""), 18, true));
        // The button's text content is replaced by the picture-and-name stack on the next line.
        var tile = Btn(kicker + " · " + S(row, "label", ""), new NavLink { target = target, garage = this }.Open, false);
        tile.Style = (Style)Resources["ContentTile"]; tile.Content = content;
        card.Children.Add(tile);
        return card;
    }
    /// <summary>Shows a saved change in the status line with the notes the backend sent.</summary>
    void Note(Dictionary<string, object> result) { status.Text = "Saved" + Notes(result); }
    /// <summary>Race and AI controls depend on the session type, so a new type rebuilds the page.</summary>
    async void ModeChanged(object s, SelectionChangedEventArgs e) { await Navigate("Drive"); }
    /// <summary>Asks before a change; confirmed runs only when the player presses OK.</summary>
    void ShowYesNoDialog(string title, string message, string ok, Action confirmed)
    {
        // confirmed runs only when the box returns OK, and any other answer does nothing.
        if (MessageBox.Show(this, message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) confirmed();
    }
    /// <summary>
    /// Fills the picture in a HeroCard tile from the backend's "thumbnail" path. It quietly leaves
    /// the picture collapsed if the page was rebuilt, the file is missing or reading it raises an
    /// IOException. Other exceptions are not caught.
    /// </summary>
    async Task LoadThumbnail(StackPanel tile, Dictionary<string, object> args, int mine)
    {
        try
        {
            var o = await Call("thumbnail", args);
            if (mine != generation) return;
            // An empty or absent path fails File.Exists, so the method returns before touching the
            // tile.
            string path = S(o, "path", ""); if (!File.Exists(path)) return;
            // `(tile.Children[1] as Button).Content` is the stack holding the image.
            var stack = (StackPanel)((System.Windows.Controls.Button)tile.Children[1]).Content;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole image during EndInit, so the bitmap does not read the file
            // again later.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(path); bmp.EndInit();
            var picture = (System.Windows.Controls.Image)stack.Children[0];
            picture.Source = bmp; picture.Visibility = System.Windows.Visibility.Visible;
        }
        catch (IOException) {}
    }
}
