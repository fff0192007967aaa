/*
 * Builds the settings page and its sections, loading each one into a fresh panel that replaces the
 * placeholder only if that load is still the latest. OpenSettings picks the section builder by
 * name, highlights the rail button and handles failures with a retry. GarageSettings shows the
 * colour schemes found as JSON files and saves changes in a coalescing loop. It also shows the
 * game and mods folders reported by the backend and can switch to automatic locations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;

public partial class Garage : Window {
 async Task Settings() {
  // The "Garage" section is titled "Appearance and app"; every other section uses its own name.
  PageTitle(settingsSection == "Garage" ? "Appearance and app" : settingsSection);
  var body = new StackPanel();
  // settingsBody records which body is current so that OpenSettings can tell when a slower load
  // belongs to a page that has been replaced.
  settingsBody = body;
  var scroll = Pane(body);
  page.Children.Add(scroll);
  FitWorkspace(scroll);
  await OpenSettings(settingsSection, body);
 }

 async Task OpenSettings(string name, StackPanel body, StackPanel rail = null) {
  // Any running camera-page callback is stopped before a section switch, including a switch back
  // to the camera page itself.
  if (stopCameraPage != null) stopCameraPage();
  // Each call takes a new request number; only the call holding the latest number may write into
  // the body.
  int request = ++settingsRequest;
  settingsSection = name;
  // Every rail child is read as a Button; the button whose text matches the section gets the
  // accent colour and the rest are dimmed.
  if (rail != null) foreach (Button item in rail.Children) item.Foreground = Brush(Convert.ToString(item.Content) == name ? "Accent" : "Dim");
  body.Children.Clear(); body.Children.Add(Text("Loading " + name + "...", 15, true));
  var panel = new StackPanel();
  // The section is built into a detached panel, so the loading text stays visible until the build
  // finishes.
  try {
   if (name == "Drift camera") await CameraPage(panel);
   else if (name == "Game settings") await GameSettings(panel);
   else if (name == "Tyre smoke") await SmokePage(panel);
   else await GarageSettings(panel);
   // The panel is shown only if no newer request started, the Settings page is still open and the
   // body is unchanged; otherwise the finished panel is discarded.
   if (request == settingsRequest && current == "Settings" && settingsBody == body) { body.Children.Clear(); body.Children.Add(panel); status.Text = name + " ready"; }
  } catch (Exception error) {
   if (request == settingsRequest && current == "Settings" && settingsBody == body) {
    body.Children.Clear(); body.Children.Add(Text("Could not open " + name, 18, true));
    body.Children.Add(Text(error.Message, 14));
    // Retry repeats the same section with the same body and rail, and takes a new request number.
    body.Children.Add(Btn("Retry", async delegate { await OpenSettings(name, body, rail); }));
    status.Text = error.Message;
   }
  }
 }

 async Task GarageSettings(StackPanel panel) {
  var options = new SortedDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  // A missing or unreadable themes folder is ignored, and the list then falls back to the single
  // default below.
  try { foreach (string file in Directory.GetFiles(Path.Combine(dir, "interface", "themes"), "*.json")) options[Path.GetFileNameWithoutExtension(file)] = Label(Path.GetFileNameWithoutExtension(file)); } catch {}
  if (options.Count == 0) options["garage"] = "Default";
  string selected = AppColourScheme;
  // If the saved scheme, for example "neon", has no file, "garage" is chosen when present,
  // otherwise the first key in case-insensitive order.
  if (!options.ContainsKey(selected)) selected = options.ContainsKey("garage") ? "garage" : options.Keys.First();
  var scheme = new ComboBox { Background = Brush("Field"), Foreground = Brush("Fg"), BorderBrush = Brush("Line"), ItemsSource = options, SelectedValue = selected, DisplayMemberPath = "Value", SelectedValuePath = "Key", Width = 280, Height = 38, Margin = new Thickness(0,0,0,12) };
  var swatches = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,0,0,14) };
  var swatchButtons = new Dictionary<string,Button>();
  foreach (var option in options) {
   string key = option.Key;
   var swatch = new Button { Content = "", Width = 46, Height = 34, Margin = new Thickness(0,0,10,0), Background = Brush("Field"), BorderThickness = new Thickness(2), BorderBrush = Brush(key == selected ? "Fg" : "Line") };
   swatch.ToolTip = option.Value;
   // Clicking a swatch only changes the combo box, whose SelectionChanged handler does the
   // applying and saving.
   swatch.Click += delegate { scheme.SelectedValue = key; };
   swatchButtons[key] = swatch;
   swatches.Children.Add(swatch);
  }
  var feedback = Text("The selected palette applies immediately and is saved automatically.", 13);
  bool saving = false;
  string pending = null;
  Action<object,SelectionChangedEventArgs> changed = async delegate {
   // The scheme is applied at once, before saving, so the look changes even if saving later fails.
   pending = Convert.ToString(Selected(scheme).Value); ApplyColourScheme(pending);
   feedback.Text = "Saving colour scheme…";
   foreach (var item in swatchButtons) item.Value.BorderBrush = Brush(item.Key == pending ? "Fg" : "Line");
   if (saving) return;
   saving = true;
   // Only one save runs at a time. If the player picks A and then, while A is saving, picks B and
   // C, pending ends as C, and the loop saves C next, skipping B. The "saved" message appears only
   // when no newer choice is waiting.
   try { while (pending != null) { string value = pending; pending = null; try { await Call("config/save", D("ui_theme", value)); if (pending == null) feedback.Text = "Colour scheme saved · applies throughout Garage"; } catch (Exception error) { feedback.Text = "Applied for this session. Could not save: " + error.Message; } } }
   finally { saving = false; }
  };
  // The handler is attached after the initial selection is set, so opening the page does not
  // trigger a save.
  scheme.SelectionChanged += new SelectionChangedEventHandler(changed);
  panel.Children.Add(Section("Colour scheme", scheme, swatches, feedback, Meta(new object[]{ "JSON palettes", options.Count, "stored in interface/themes", dir })));
  // Opening this page only reads the current locations; the button below saves automatic ones.
  Dictionary<string,object> d = await Call("locations", null);
  // The automatic-folders button replaces locations, so later clicks on "Open mods folder" use the
  // saved result. "Open data folder" keeps reading the first response d.
  Dictionary<string,object> locations = d;
  var gameFolder = Input("Steam EVO game folder", S(locations, "game_dir"));
  gameFolder.IsReadOnly = true;
  var found = Text(B(locations, "detected") ? "Game found · automatic folders enabled" : "Install EVO through Steam, or select its game folder", 13);
  var pathsNote = Text("Mods: " + S(locations, "mods_dir"), 13);
  panel.Children.Add(Section("Automatic file locations", gameFolder, found, pathsNote, Wrap(Btn("Use automatic folders", async delegate {
   locations = await Call("locations/save", D("automatic", true));
   gameFolder.Text = S(locations, "game_dir");
   pathsNote.Text = "Mods: " + S(locations, "mods_dir");
   found.Text = B(locations, "detected") ? "Game found · automatic folders enabled" : "Install EVO through Steam, or select its game folder";
   status.Text = "Automatic locations saved · existing content kept";
  }), Btn("Open mods folder", async delegate { string mods = S(locations, "mods_dir"); if (!Directory.Exists(mods)) status.Text = "The mods folder will be created during your first installation"; else OpenPath(mods); }), Btn("Open data folder", async delegate { OpenPath(S(d, "data")); }))));
 }
}
