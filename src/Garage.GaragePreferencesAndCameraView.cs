/*
 * Builds the Garage Settings page and holds the state behind a camera settings view, all as nested
 * parts of the Garage window. GarageSettings fetches "config" and then "locations" through the
 * owner's Call and builds the Appearance, Game location and Garage preferences cards. After each
 * fetch it checks that the page is still current before it touches any controls. A
 * GaragePreferences instance keeps the controls and the save state that the colour scheme,
 * location and folder button handlers share. SettingsView keeps a working values dictionary that
 * sliders, a checkbox, radio buttons and a toggle edit through its changed, fill, save,
 * paintToggle and showResponse delegates, and Save sends a copy of that dictionary to
 * "camera/live".
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Automation;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using WinMessage = System.Windows.MessageBox;

public partial class Garage : Window {
    sealed partial class GaragePreferences {
        /// <summary>
        /// The window that supplies Call, Brush, OpenPath, ApplyColourScheme and the status bar
        /// used by every handler below.
        /// </summary>
        public Garage owner;
        public Dictionary<string, object> config, locations;
        public ComboBox scheme;
        public Dictionary<string, Button> swatchButtons;
        public TextBlock feedback, found, pathsNote;
        /// <summary>
        /// saving is true while the save loop in SchemeChanged runs; pending holds the newest
        /// scheme id not yet sent, or null when nothing is queued.
        /// </summary>
        public bool saving;
        public string pending;
        public TextBox gameFolder;

        /// <summary>
        /// The scheme is applied and the swatch borders are repainted at once, and only one save
        /// loop runs. A change made during an await only sets pending and returns, and the running
        /// loop sends it next. Example: pick A, then B while A is saving: A is sent, the loop finds
        /// B in pending and sends B, and only B's save shows "saved".
        /// </summary>
        public async void SchemeChanged(object sender, SelectionChangedEventArgs e) {
            pending = Convert.ToString(Selected(scheme).Value);
            owner.ApplyColourScheme(pending);
            feedback.Text = "Saving colour scheme…";
            foreach (KeyValuePair<string, Button> item in swatchButtons) item.Value.BorderBrush = owner.Brush(item.Key == pending ? "Fg" : "Line");
            // Stops a second loop from starting; the running loop will pick up the pending value
            // set above.
            if (saving) return;
            saving = true;
            try {
                while (pending != null) {
                    string item = pending;
                    // Cleared before the await so that a selection made during the save shows up
                    // as non-null afterwards.
                    pending = null;
                    try {
                        await owner.Call("config/save", D("ui_theme", item));
                        // The success text appears only when no newer choice is waiting, so it
                        // never reports a scheme that is about to be replaced.
                        if (pending == null) feedback.Text = "Colour scheme saved · applies throughout Garage";
                    } catch (Exception ex) { feedback.Text = "Applied for this session. Could not save: " + ex.Message; }
                }
            } finally { saving = false; }
        }

        /// <summary>
        /// Asks the backend to detect the game. The result replaces the shared locations, which
        /// OpenMods later reads, and refreshes the folder, mods path and status labels.
        /// </summary>
        public async Task FindGame() {
            locations = await owner.Call("locations/save", D("automatic", true));
            gameFolder.Text = S(locations, "game_dir", "");
            pathsNote.Text = "Mods: " + S(locations, "mods_dir", "");
            found.Text = B(locations, "detected") ? "Game found · ready" : "Game not found · select its installation folder";
        }

        public Task OpenMods() {
            string mods = S(locations, "mods_dir", "");
            // The mods folder may not exist yet, so the status bar shows a note instead of opening
            // a missing path.
            if (!System.IO.Directory.Exists(mods)) owner.status.Text = "The mods folder will be created during your first installation"; else owner.OpenPath(mods);
            // Returns an already finished task so the handler has the same shape as the async
            // button handlers.
            return Task.FromResult(0);
        }

        public Task OpenData() {
            // Opens whatever path the config holds under "data"; an absent key gives an empty
            // string.
            owner.OpenPath(S(config, "data", ""));
            return Task.FromResult(0);
        }

        public async Task ChooseGameFolder() {
            // The dialog starts at the folder currently shown. Cancelling it returns before any
            // save, so locations and the labels stay unchanged.
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog { Description = "Select the Assetto Corsa EVO installation folder", SelectedPath = gameFolder.Text, ShowNewFolderButton = false }) {
                if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
                // The saved response also carries mods_dir, so the mods note is refreshed from it
                // as well as the folder.
                locations = await owner.Call("locations/save", D("game_dir", dialog.SelectedPath));
                gameFolder.Text = S(locations, "game_dir", "");
                pathsNote.Text = "Mods: " + S(locations, "mods_dir", "");
                found.Text = "Game location saved";
            }
        }
    }

    /// <summary>
    /// Each await is followed by a check that the Settings view, the generation and settingsRequest
    /// are unchanged. If the user navigated away or asked again, the method stops without changing
    /// the page. parent is cleared only after the first fetch, so the old content stays visible
    /// until data arrives.
    /// </summary>
    async Task GarageSettings(StackPanel parent) {
        GaragePreferences page = new GaragePreferences();
        page.owner = this;
        int startGeneration = generation;
        int request = settingsRequest;
        page.config = await Call("config", null);
        if (current != "Settings" || startGeneration != generation || request != settingsRequest) return;
        parent.Children.Clear();
        StackPanel appearance = Card(parent, "Appearance");
        // Each ColourSchemes entry is read as [0] id, [1] label and [2] a palette key passed to
        // PaletteColour.
        page.scheme = Select("UI colour scheme", ColourSchemes.Select(delegate (string[] x) { return new Choice(x[0], x[1], null); }), colourScheme);
        Field(appearance, "Colour scheme", page.scheme, 330);
        WrapPanel swatches = Bar(appearance);
        page.swatchButtons = new Dictionary<string, Button>();
        foreach (string[] entry in ColourSchemes) {
            string id = entry[0];
            // A swatch click selects the Choice whose value matches its id. That selection raises
            // SchemeChanged, so the swatches and the combo box share one save path.
            Button swatch = Btn(entry[1], delegate { page.scheme.SelectedItem = page.scheme.Items.Cast<Choice>().First(delegate (Choice x) { return Convert.ToString(x.Value) == id; }); return Task.FromResult(0); }, false);
            swatch.Content = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(PaletteColour(entry[2])) };
            swatch.ToolTip = entry[1];
            AutomationProperties.SetName(swatch, entry[1]);
            swatch.Padding = new Thickness(7);
            swatch.BorderBrush = Brush(id == colourScheme ? "Fg" : "Line");
            swatches.Children.Add(swatch);
            page.swatchButtons[id] = swatch;
        }
        page.feedback = Text("Changes apply immediately and are saved automatically.", 12, false);
        appearance.Children.Add(page.feedback);
        // The handler is attached only after the combo box starts on colourScheme, so building the
        // page does not trigger a save.
        page.saving = false;
        page.pending = null;
        page.scheme.SelectionChanged += page.SchemeChanged;
        page.locations = await Call("locations", null);
        // A stale result here leaves the Appearance card already built and skips the rest.
        if (current != "Settings" || startGeneration != generation || request != settingsRequest) return;
        StackPanel location = Card(parent, "Game location");
        location.Children.Add(Text("Garage finds EVO through Steam. Save files and mod storage are managed automatically.", 13, false));
        page.gameFolder = Input("Game folder", S(page.locations, "game_dir", ""), false);
        // Read-only, so the folder changes only through the Find and Choose buttons, which also
        // keep locations in sync.
        page.gameFolder.IsReadOnly = true;
        Field(location, "Assetto Corsa EVO", page.gameFolder, 650);
        page.found = Text(B(page.locations, "detected") ? "Game found · ready" : "Game not found · select its installation folder", 13, false);
        location.Children.Add(page.found);
        page.pathsNote = Text("Mods: " + S(page.locations, "mods_dir", ""), 12, false);
        page.pathsNote.ToolTip = "Created automatically when installing your first mod";
        location.Children.Add(page.pathsNote);
        WrapPanel actions = Bar(location);
        actions.Children.Add(Btn("Find automatically", page.FindGame, true));
        actions.Children.Add(Btn("Choose game folder…", page.ChooseGameFolder, false));
        actions.Children.Add(Btn("Open mods", page.OpenMods, false));
        actions.Children.Add(Btn("Open Garage data", page.OpenData, false));
        // The free-form path preferences come from config "values", not from locations.
        Dictionary<string, object> values = Obj(Val(page.config, "values", null));
        StackPanel garage = Card(parent, "Garage preferences");
        WrapPanel paths = Bar(garage);
        TextBox exe = Input("EVO executable", S(values, "game_exe", ""), false);
        Field(paths, "EVO executable", exe, 520);
        TextBox ace = Input("EVO user folder", S(values, "ace_dir", ""), false);
        Field(paths, "EVO user folder", ace, 520);
        TextBox mods = Input("Mods folder", S(values, "client_mods_dir", ""), false);
        Field(paths, "Mods folder", mods, 520);
        Bar(garage).Children.Add(Btn("Save paths", async delegate {
            // The three text boxes are read when the button is clicked, so unsaved edits are sent
            // as typed.
            await Act("config/save", D("game_exe", exe.Text, "ace_dir", ace.Text, "client_mods_dir", mods.Text), "Garage paths saved", false);
        }, true));
    }

    sealed partial class SettingsView {
        /// <summary>
        /// The working camera settings. Sliders, the toggle, the invert box and Fill all write
        /// here, and Save sends a copy.
        /// </summary>
        public Dictionary<string, object> values;
        public TextBlock feedback;
        public CheckBox liveUpdates;
        public Action changed;
        public Button toggle;
        public Action paintToggle;
        public CheckBox invert;
        public Dictionary<int, RadioButton> behaviorButtons;
        public Dictionary<string, Slider> sliders;
        /// <summary>
        /// Each field is [0] key, [1] label, [2] default, then three numbers passed on to Slide;
        /// Same compares values by field[0].
        /// </summary>
        public List<List<object>> fields;
        public StackPanel driftResponse;
        public StackPanel directionResponse;
        public StackPanel basicResponse;
        public Action showResponse;
        /// <summary>
        /// dirty means changes not yet sent. busy blocks overlapping Apply calls. filling mutes
        /// MarkChanged while Fill writes to the controls. firstSave makes the next request ask for
        /// a backup.
        /// </summary>
        public bool dirty;
        public bool busy;
        public bool filling;
        public bool active;
        public bool firstSave;
        /// <summary>
        /// pending is the revision the backend returned for the last save, and pendingSince is the
        /// time that save finished.
        /// </summary>
        public double pending;
        public Dictionary<string, object> sent;
        public DateTime nextPoll;
        public DateTime pendingSince;
        public List<Dictionary<string, object>> library;
        public ComboBox preset;
        public Action<Dictionary<string, object>> fill;
        public Func<Task> save;
        public Func<Dictionary<string, object>, Dictionary<string, object>, bool> same;
        public DispatcherTimer timer;
        public TextBox title;
        public Garage owner;
        public StackPanel parent;

        public void MarkChanged() {
            // Programmatic fills and an inactive view do not count as user changes.
            if (filling || !active) return;
            dirty = true;
            feedback.Text = liveUpdates.IsChecked == true ? "Updating camera…" : "Changes ready · press Apply camera";
        }

        public void PaintToggle() {
            toggle.Content = B(values, "Enabled") ? "Camera on" : "Camera off";
            // The enabled state gets the "Primary" style; otherwise the default Button style
            // resource is used.
            toggle.Style = B(values, "Enabled") ? (Style)owner.Resources["Primary"] : (Style)owner.FindResource(typeof(Button));
        }

        public Task ToggleEnabled() {
            values["Enabled"] = !B(values, "Enabled");
            paintToggle();
            changed();
            return Task.FromResult(0);
        }

        public void InvertChanged(object sender, RoutedEventArgs e) {
            values["Invert"] = invert.IsChecked == true;
            changed();
        }

        public void AddSlider(Panel target, List<object> field) {
            string key = Convert.ToString(field[0]);
            // The slider starts from the stored value, or from field[2] when the key is absent.
            // Its callback writes back into values and reports a change.
            sliders[key] = owner.Slide(target, Convert.ToString(field[1]), N(values, key, Convert.ToDouble(field[2])), Convert.ToDouble(field[3]), Convert.ToDouble(field[4]), Convert.ToDouble(field[5]), delegate (double v) { values[key] = v; changed(); });
        }

        /// <summary>
        /// Behavior 0 shows drift settings, 1 shows basic and 2 or more shows direction, so exactly
        /// one panel is visible. Example: Behavior 3 shows only directionResponse.
        /// </summary>
        public void ShowResponse() {
            int behavior = (int)N(values, "Behavior", 0);
            driftResponse.Visibility = behavior == 0 ? Visibility.Visible : Visibility.Collapsed;
            directionResponse.Visibility = behavior >= 2 ? Visibility.Visible : Visibility.Collapsed;
            basicResponse.Visibility = behavior == 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void BehaviorChecked(object sender, RoutedEventArgs e) {
            showResponse();
        }

        public bool IsNewField(List<object> field) {
            return !sliders.ContainsKey(Convert.ToString(field[0]));
        }

        public void Fill(Dictionary<string, object> v) {
            filling = true;
            try {
                // Keys missing from v keep the slider's current value. The second loop then copies
                // every slider value back into values.
                foreach (KeyValuePair<string, Slider> slider in sliders) slider.Value.Value = N(v, slider.Key, slider.Value.Value);
                foreach (KeyValuePair<string, Slider> slider in sliders) values[slider.Key] = slider.Value.Value;
                // The radio button is looked up by the Behavior number, which defaults to 0 when
                // absent.
                behaviorButtons[(int)N(v, "Behavior", 0)].IsChecked = true;
                values["Behavior"] = (int)N(v, "Behavior", 0);
                showResponse();
                // Invert and Enabled are applied only when v holds real bools, so presets without
                // them leave those settings alone.
                if (Val(v, "Invert", null) is bool) {
                    values["Invert"] = B(v, "Invert");
                    invert.IsChecked = B(v, "Invert");
                }
                if (Val(v, "Enabled", null) is bool) {
                    values["Enabled"] = B(v, "Enabled");
                    paintToggle();
                }
            } finally {
                // Reset even if a step throws, so later user edits are still marked.
                filling = false;
            }
        }

        public Task LoadPreset() {
            // Fill does not report a change itself, so one is raised here after the preset's
            // values are in place.
            fill(Obj(Val(Selected(preset).Data, "values", null)));
            changed();
            return Task.FromResult(0);
        }

        public Task ResetCamera() {
            // Resets to the library entry named "Drift"; First throws if there is none. Invert is
            // then forced off whatever the preset says.
            fill(Obj(Val(library.First(delegate (Dictionary<string, object> x) { return S(x, "name", "") == "Drift"; }), "values", null)));
            values["Invert"] = false;
            invert.IsChecked = false;
            changed();
            return Task.FromResult(0);
        }

        public async Task Save() {
            // Cleared before the await so that edits made during the call set it again and are
            // sent later.
            dirty = false;
            // A copy, so edits after this point do not change what was sent or what is kept in
            // sent.
            Dictionary<string, object> request = new Dictionary<string, object>(values);
            request["Backup"] = firstSave;
            try {
                Dictionary<string, object> status = await owner.Call("camera/live", request);
                // A backup is requested only until a save succeeds.
                firstSave = false;
                pending = N(status, "revision", 0);
                pendingSince = DateTime.UtcNow;
                sent = request;
            } catch {
                // Restores dirty and rethrows so the caller can report the error.
                dirty = true;
                throw;
            }
        }

        public async Task Apply() {
            if (busy) return;
            busy = true;
            // A failure also turns live updates off, so changes wait for an explicit Apply.
            try { await save(); feedback.Text = "Saved · waiting for EVO to confirm"; } catch (Exception error) { dirty = true; liveUpdates.IsChecked = false; feedback.Text = "Could not apply: " + error.Message; } finally { busy = false; }
        }

        /// <summary>
        /// Missing keys count as false or 0. Slider values differing by less than 0.0005 are equal;
        /// for example, 0.3 and 0.3004 match.
        /// </summary>
        public bool Same(Dictionary<string, object> a, Dictionary<string, object> b) {
            return B(a, "Enabled") == B(b, "Enabled") && B(a, "Invert") == B(b, "Invert") && (int)N(a, "Behavior", 0) == (int)N(b, "Behavior", 0)
                && fields.All(delegate (List<object> field) { return Math.Abs(N(a, Convert.ToString(field[0]), 0) - N(b, Convert.ToString(field[0]), 0)) < 0.0005; });
        }
    }
}
