/*
 * Holds the garage window's fixed navigation layout and colour-scheme table, small async actions
 * that navigate, apply an update or install dropped files, and one-line selectors over dictionary
 * records. The navigation actions funnel into Navigate. The update action waits for the apply call
 * before closing. The selectors are static projections suited to LINQ queries over record lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Effects;

public partial class Garage : Window {
    /// <summary>
    /// Each row starts with a group name followed by its entries; Drive and Store repeat the group
    /// name as an entry.
    /// </summary>
    static readonly string[][] Sections = new[] {
        new[] { "Drive", "Drive", "Session presets" },
        new[] { "Library", "Cars", "Tracks", "Mods", "Setups", "Liveries" },
        new[] { "Store", "Store" },
        new[] { "Online", "Online lobbies", "Host" },
        new[] { "Activity", "Session History", "Replays", "News" },
        new[] { "Settings", "Garage preferences", "Game settings", "Drift camera", "Tyre smoke", "Backup & Restore", "Diagnostics" }
    };
    /// <summary>
    /// Each triple is key, display name and hex colour.
    /// </summary>
    static readonly string[][] ColourSchemes = new[] {
        new[]{"carbon","EVO Carbon (default)","#D23A3A"},new[]{"green","Mint","#26DF94"},new[]{"blue","Ocean blue","#69B1FF"},
        new[]{"purple","Violet","#B79AFF"},new[]{"red","Rose","#FF758B"},new[]{"amber","Amber","#FFD166"},new[]{"teal","Teal","#2EE6C8"},
        new[]{"pink","Pink","#F472B6"},new[]{"orange","Orange","#FFAC65"},new[]{"graphite","Graphite","#CAD1DB"},new[]{"light","Light","#0068AE"}
    };
    /// <summary>
    /// The "via" flag is set before navigating so it is already in place for the Drive page.
    /// </summary>
    async Task Open(string target) { if (target == "Drive") pick["via"] = "sp"; await Navigate(target); }
    /// <summary>
    /// updateQueued is set only after the apply call completes, and before the window closes.
    /// </summary>
    async Task RestartForUpdate() { await Call("update/apply", D("relaunch", true)); updateQueued = true; Close(); }
    /// <summary>
    /// Only file drops are handled. As an async void handler it cannot pass exceptions to a caller,
    /// so they go to Error.
    /// </summary>
    async void BottomDrop(object sender, DragEventArgs e) { try { if (e.Data.GetDataPresent(DataFormats.FileDrop)) await InstallFiles((string[])e.Data.GetData(DataFormats.FileDrop)); } catch (Exception ex) { Error(ex); } }
    async Task ShowSettingsPresets() { await Navigate("Settings presets"); }
    async Task AccountOpen() { await Navigate("Account"); }
    /// <summary>
    /// Returns a finished task to match the other Task-returning actions.
    /// </summary>
    Task OpenDiscord() { OpenPath(DiscordUrl); return Task.FromResult(0); }
    Task OpenWebsiteDashboard() { OpenPath("https://garage-portal.example/v1/account"); return Task.FromResult(0); }

    static string CarId(Dictionary<string, object> x) => S(x, "id", "");
    /// <summary>
    /// Key and first member let one record stand for each group.
    /// </summary>
    static string CarGroupId(System.Linq.IGrouping<string, System.Collections.Generic.Dictionary<string, object>> x) => x.Key;
    static Dictionary<string, object> FirstInGroup(System.Linq.IGrouping<string, System.Collections.Generic.Dictionary<string, object>> x) => x.First();
    static string CarLabel(Dictionary<string, object> x) => S(x, "label", "");
    static Choice CarChoice(Dictionary<string, object> x) => new Choice(S(x, "id", ""), S(x, "label", ""), x);
    /// <summary>
    /// Markup must be valid WPF presentation XAML, or Parse throws.
    /// </summary>
    static DataTemplate DataTemplate(string markup) => (DataTemplate)XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Grid Margin='10,8'>" + markup + "</Grid></DataTemplate>");
    bool ActivePreset(Dictionary<string, object> r) => S(r, "id", "") == selectedSettingsPreset;
    /// <summary>
    /// Modded entries get a "[Mod] " label prefix.
    /// </summary>
    static Choice SessionChoice(Dictionary<string, object> x) => new Choice(Val(x,"index",null), (B(x,"modded")?"[Mod] ":"") + S(x,"label",""), x);
    static string ChoiceValue(Dictionary<string, object> x) => S(x,"id","");
    static bool IsNotModded(Dictionary<string, object> x) => !B(x,"modded");
    static string RelaySkin(Dictionary<string, object> x) => S(x,"id","");
}
