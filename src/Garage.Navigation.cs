/*
 * Handles page navigation and background polling for the Garage window. Page turns a menu name
 * into a page, highlights the matching nav button and menu item, and awaits the page's loader.
 * Each loader gets a generation number so that a slower, older load cannot change the status.
 * Poller runs an async job on each DispatcherTimer tick and skips ticks while the job is still
 * running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO.Compression;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Linq;
using System.Threading.Tasks;
using System;

public partial class Garage : Window {
  /// <summary>
  /// Pending settings drafts are saved first; if that throws, the error is reported and navigation
  /// stops, leaving the current page in place.
  /// </summary>
  async Task Page(string name) {
    try {
      await FlushSettingsDrafts();
    } catch (Exception ex) { Error(ex); return; }
      // The four settings sections all open the Settings page and remember which section was
      // chosen, e.g. "Tyre smoke" sets settingsSection to "Tyre smoke", while "Garage preferences"
      // is stored as "Garage".
      if (new[] { "Garage preferences", "Game settings", "Drift camera", "Tyre smoke" }.Contains(name)) {
        settingsSection = name == "Garage preferences" ? "Garage" : name; name = "Settings";
      }
      if (name == "Content") name = "Mods"; current = name;
      // Bumping generation marks any earlier page load as stale; page methods get mine and the status
      // and error writes below check mine == generation so a slower old load never overwrites the new
      // page. Cleanups run before the page is cleared.
      navigationError = null; var mine = ++generation; foreach (var cleanup in cleanups) cleanup(); cleanups.Clear(); page.Children.Clear();
      // This undoes the section mapping above so the checked menu item's Tag matches the name the
      // user picked, e.g. settingsSection "Garage" checks "Garage preferences".
      var group = NavigationGroup(name); var selectedSubpage = name == "Settings" ? settingsSection == "Garage" ? "Garage preferences" : settingsSection : name;
      presetsButton.Foreground = Brush(name == "Settings presets" ? "Accent" : "Fg");
      UpdateModeSwitch(name);
      foreach (Button b in nav.Children) { bool selected = Convert.ToString(b.Tag) == group; b.Background = selected ? Brush("Field") : Brushes.Transparent; b.Foreground = Brush(selected ? "Accent" : "Fg");
        foreach (MenuItem item in b.ContextMenu.Items) { item.IsCheckable = true; item.IsChecked = Convert.ToString(item.Tag) == selectedSubpage; }
      }
      // A pick that Drive started ends when any page other than Cars or Tracks opens.
      if (name != "Cars" && name != "Tracks") pickingContent = false;
      // A locked page returns before any loader runs, so the status is never set to "Ready".
      if (IsLocked(name)) { LockedPage(selectedSubpage); status.Text = selectedSubpage + " is locked"; return; }
      status.Text = "Loading " + selectedSubpage + "…";
      // Any name not matched here falls through to the diagnostics page.
      try { if (name == "Drive") await DrivePage(mine); else if (name == "Cars" || name == "Tracks") await ContentBrowser(mine, name == "Cars"); else if (name == "Session presets") await SessionLibrary(mine); else if (name == "Settings") await SettingsPage(mine); else if (name == "Backup & Restore") await BackupsPage(mine); else if (name == "Settings presets") await SettingsPresetsPage(mine); else if (name == "Account") await AccountPage(mine); else if (name == "Session History") await HistoryPage(mine); else if(name=="Replays") await ReplaysPage(mine); else if(name=="Setups") await SetupsPage(mine); else if(name=="Mods") await ModsPage(mine); else if(name=="Content") await ContentPage(mine, null); else if(name=="Host") await HostingPage(mine); else if(name=="Online lobbies") await LobbiesPage(mine); else if(name=="Time Attack Challenges") await ChallengesPage(mine); else if(name=="Liveries") await LiveriesPage(mine); else if(name=="Store") await StorePage(mine); else if(name=="News") await NewsPage(mine); else await DiagnosticsPage(mine);
        if (mine == generation) status.Text = "Ready";
      } catch (Exception ex) { if (mine == generation) { navigationError = ex; page.Children.Add(Text(ex.Message, 14, false)); status.Text = "Could not load " + name + ". " + ex.Message; } }
  }
  sealed class Poller {
    public DispatcherTimer timer; public bool busy; public Garage owner; public Func<Task> work;
    /// <summary>
    /// A tick that arrives while the previous work is still awaiting is dropped, not queued; errors
    /// are shown in the status bar unless the window is closing.
    /// </summary>
    public async void Tick(object s, EventArgs e) { if (busy || owner.closing) return; busy = true; try { await work(); } catch (Exception ex) { if (!owner.closing) owner.status.Text = ex.Message; } finally { busy = false; } }
    /// <summary>
    /// This only stops future ticks; work already running is not cancelled.
    /// </summary>
    public void Stop() { timer.Stop(); }
  }
}
