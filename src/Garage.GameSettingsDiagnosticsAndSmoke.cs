/*
 * Builds the Garage window's settings pages: the game settings panel with file choice, presets and
 * bundle import/export, a diagnostics page, and the tyre smoke page. Each page awaits a backend
 * Call, then compares the generation, settingsRequest and current values it captured beforehand,
 * so a late reply never redraws a page the user has already left. Importing awaits
 * FlushSettingsDrafts before sending the bundle, then rebuilds the panel from fresh data.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Microsoft.Win32;

public partial class Garage:Window{
async Task OpenSettingsPresets(){
await Navigate("Settings presets");
}
async Task ImportSettings(StackPanel parent){
// A null file means the dialog was cancelled, and nothing is imported unless the user also answers
// Yes.
string file=OpenFile("JSON settings|*.json",false);
if(file!=null&&MessageBox.Show(this,"Apply this settings bundle? Existing game values will be backed up. Saved Garage edits are kept separately.","Import settings",MessageBoxButton.YesNo)==MessageBoxResult.Yes){
// Awaited first so the flush completes before the import request is sent.
await FlushSettingsDrafts();
var bundle=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(file));
// The bundle is read as a generic dictionary and sent unchanged, with include_devices always
// false.
await Act("settings/import",D("bundle",bundle,"include_devices",false),"Settings imported");
await GameSettings(parent);
}
}
async Task ExportSettings(){
// On cancel nothing is requested; otherwise the backend's export reply is written as UTF-8 JSON.
string file=OpenFile("JSON settings|*.json",true);
if(file==null)return;
var bundle=await Call("settings/export",null);
File.WriteAllText(file,json.Serialize(bundle),Encoding.UTF8);
status.Text="Game files exported; use Presets to include saved Garage edits";
}
async Task GameSettings(StackPanel parent){
// Snapshot taken before the await; for example, if generation is 5 here and navigation raises it
// to 6 during the call, the reply is dropped.
int mine=generation,section=settingsRequest;
var d=await Call("settings",null);
if(current!="Settings"||mine!=generation||section!=settingsRequest)return;
parent.Children.Clear();var c=Card(parent,null);
var intro=Text("Edits stay in Garage until you apply them. Game files are backed up automatically.",14,false);intro.TextWrapping=TextWrapping.Wrap;c.Children.Add(intro);
// Only rows passing IsSettingsFile are offered, with video.videosettings as the default choice.
var files=Select("Settings file",Rows(d,"files").Where(IsSettingsFile).Select(SettingsFileChoice),"video.videosettings");c.Children.Add(files);
var fileActions=Bar(c);
fileActions.Children.Add(Btn("Save a preset",OpenSettingsPresets));
fileActions.Children.Add(Btn("Refresh game status",async()=>{await GameSettings(parent);}));
var assist=(StackPanel)Section(parent,"Performance and HUD tools").Content;
await WrongWayCard(assist);await MemorySaverCard(assist,parent);
// The loading counter stays above zero while the body is being filled, so selection events raised
// then are ignored.
var body=new StackPanel();parent.Children.Add(body);int loading=0;Func<Task> load=Catalog;
// A user's file change reloads the whole current page rather than only the body.
files.SelectionChanged+=async delegate{if(loading>0)return;await Navigate(current);};
var io=(StackPanel)Section(c,"Import / export settings files").Content;var ch=Bar(io);
ch.Children.Add(Btn("Export game files",ExportSettings));ch.Children.Add(Btn("Import settings bundle",()=>ImportSettings(parent)));
await load();
}
async Task Diagnostics(int mine){
var d=await Call("diagnostics",null);
// Checked again after each await, because the page may have changed while waiting.
if(mine!=generation)return;
PageTitle("Diagnostics",null);
var c=Card(page,"Native Garage");
c.Children.Add(Text("Windows WPF controls · private process pipes · no browser engine or UI web server.",14,true));
// The raw diagnostics reply is shown as read-only serialized JSON.
var info=Input("Diagnostics",json.Serialize(d),true);info.IsReadOnly=true;info.Height=250;c.Children.Add(info);
var bar=Bar(c);
bar.Children.Add(Btn("Refresh",async()=>{await Navigate(current);}));
// A missing data entry yields an empty path; a completed task is returned because Btn takes an
// async handler.
bar.Children.Add(Btn("Open data folder",()=>{OpenPath(S(d,"data",""));return Task.FromResult(0);}));
bar.Children.Add(Btn("Restore official lobby URL",async()=>{await Act("backend/restore",null,"Official lobby URL restored");}));
var log=await Call("log",null);
if(mine!=generation)return;
var text=Input("Backend log",S(log,"text",""),true);text.IsReadOnly=true;text.Height=220;page.Children.Add(text);
}
    // A repeat of SmokePage (Garage.TyreSmoke.cs) whose handler classes TyreSmokeScope and SmokePresetButton are missing.
    private async Task TyreSmoke(StackPanel parent)
    {
        // The scope carries the parent, the owner and, later, the slider and feedback text for the
        // handlers wired below.
        TyreSmokeScope scope = new TyreSmokeScope();
        scope.parent = parent;
        scope.owner = this;
        int mine = generation;
        int request = settingsRequest;
        Dictionary<string, object> d = await Call("smoke", null);
        // Same staleness test as the settings panel: a reply is dropped if the page, generation or
        // settings request changed.
        if (current != "Settings" || mine != generation || request != settingsRequest)
        {
            return;
        }
        scope.parent.Children.Clear();
        StackPanel card = Card(scope.parent, "Tyre smoke");
        if (!B(d, "ok"))
        {
            card.Children.Add(Text(S(d, "error", ""), 14d, false));
            return;
        }
        card.Children.Add(Text("Reduce smoke density and opacity at every particle quality. Close EVO, press Apply smoke amount, then reopen the game. Custom vehicle emitters may use their own effects.", 13d, false));
        // While game files differ from the backup, the applied percent is reported as unknown.
        card.Children.Add(Text(B(d, "changed") ? "Applied amount unknown · game files changed" : "Applied: " + N(d, "percent", 100d).ToString("0") + "% · takes effect on next launch", 12d, false));
        scope.feedback = Text(B(d, "needs_update") ? "Your saved amount needs the updated smoke adjustment. Press Apply smoke amount." : B(d, "running") ? "Close EVO before applying; you can choose the amount now." : "Choose an amount, then press Apply smoke amount.", 12d, false);
        card.Children.Add(scope.feedback);
        // The slider runs from 0 to 100 in steps of 1, starting at the saved percent or 100.
        scope.amount = Slide(card, "Smoke amount (%)", N(d, "percent", 100d), 0d, 100d, 1d, scope.AmountChanged);
        WrapPanel bar = Bar(card);
        foreach (int a in new int[] { 0, 25, 50, 100 })
        {
            // Each preset button gets its own holder, so every button keeps its own value of 0,
            // 25, 50 or 100.
            SmokePresetButton preset = new SmokePresetButton();
            preset.scope = scope;
            preset.value = a;
            bar.Children.Add(Btn(a == 0 ? "Off" : a + "%", preset.Choose, false));
        }
        Button apply = Btn("Apply smoke amount", scope.Apply, true);
        // Applying stays disabled until the changed files are adopted with the button added below.
        apply.IsEnabled = !B(d, "changed");
        bar.Children.Add(apply);
        Button restore = Btn("Restore default", scope.RestoreDefault, false);
        restore.IsEnabled = B(d, "can_restore");
        bar.Children.Add(restore);
        bar.Children.Add(Btn("Refresh status", scope.Refresh, false));
        if (B(d, "changed"))
        {
            card.Children.Add(Text("Game files changed since the backup. Adopt the current files before adjusting smoke.", 14d, false));
            bar.Children.Add(Btn("Use current files as default", scope.UseCurrentFiles, false));
        }
    }
}
