/*
 * Builds the Settings and Diagnostics pages of the Garage window from backend calls. GameSettings
 * lists the existing settings files, then renders an editor for the chosen file. Field edits go
 * through MarkSettingsChanged into QueueSettingsDraft, which keeps one serialized draft per file
 * and restarts a one-second timer. After each await, the code rechecks generation, current and
 * settingsRequest, so work from a page that has since been replaced stops drawing. Most actions
 * flush queued drafts before calling the backend, so the backend sees the latest edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

public partial class Garage : Window {
  /// <summary>
  /// Capturing generation and settingsRequest before the await lets the render be dropped if the
  /// user left Settings, the window regenerated or a newer settings request began meanwhile.
  /// </summary>
  async Task GameSettings(StackPanel parent){int mine = generation;int section=settingsRequest;Dictionary<string,object> d=await Call("settings",null);if(current!="Settings"||mine!=generation||section!=settingsRequest)return;
    parent.Children.Clear();
    StackPanel card = Card(parent,"Game settings");
    TextBlock hint = Text("Edits are saved automatically in Garage. Apply to game writes this file with a backup; close EVO first.",14,false);hint.TextWrapping = TextWrapping.Wrap;card.Children.Add(hint);
    // A row becomes a choice only when it has no data_file value and its exists value is the
    // boolean true; a missing or non-boolean exists excludes it.
    var files = Select("Settings file",Rows(d,"files").Where(row=>Val(row,"data_file")==null&&Val(row,"exists")is bool exists&&exists).Select(row=>new Choice(S(row,"id"),S(row,"label"))));
    card.Children.Add(files);WrapPanel fileActions = Bar(card);fileActions.Children.Add(Btn("Save a preset",async ()=>await Navigate("Settings presets")));fileActions.Children.Add(Btn("Refresh game status",Refresh));
    // WrongWay and MemorySaver run one after another and fill the tools section before the file
    // editor is built.
    StackPanel assist=(StackPanel)Section(parent,"Performance and HUD tools").Content;await WrongWay(assist);await MemorySaver(assist,parent);
    // Each call increments loading, so when the selection changes quickly only the newest response
    // is rendered. A null selection converts to "" and returns before anything is flushed.
    StackPanel body = new StackPanel();parent.Children.Add(body);int loading=0;Func<Task> load=null;load=async ()=>{int request=++loading;string name=Convert.ToString(Selected(files).Value);if(name=="")return;await FlushSettingsDrafts();var r=await Call("settings/editor",D("file",name));
      if(request!=loading||mine!=generation||section!=settingsRequest||current!="Settings")return;
      // RenderFields edits the same draft dictionary that Apply sends, so the applied values match
      // the screen. Apply is enabled from the game_running value fetched when the page loaded, and
      // that value is not rechecked. Discard calls load again to show the file without the
      // discarded edits.
      body.Children.Clear();StackPanel fields=Card(body,name);Dictionary<string,object> draft=Obj(Val(r,"values",null));TextBlock feedback=Text(B(r,"saved_draft")?"Saved in Garage · not applied to game":"Showing the settings currently saved by EVO",13,false);feedback.Foreground=Brush("Dim");fields.Children.Add(feedback);Func<bool>active=()=>current=="Settings"&&mine==generation&&section==settingsRequest;Action changed=()=>MarkSettingsChanged(name,draft,feedback,active);RenderFields(fields,draft,changed);WrapPanel actions=Bar(fields);actions.Children.Add(Btn("Save edits",async()=>{await FlushSettingsDrafts();}));Button apply=Btn("Apply to game",async()=>{if(!active())return;await FlushSettingsDrafts();await Act("settings/apply",D("file",name,"values",draft),"Settings applied",false);},true);apply.IsEnabled=!B(d,"game_running");actions.Children.Add(apply);actions.Children.Add(Btn("Discard saved edits",async()=>{await FlushSettingsDrafts();await Act("settings/discard",D("file",name),"Saved edits discarded",false);await load();}));actions.Children.Add(Btn("Restore last backup",async()=>{await FlushSettingsDrafts();await Act("settings/restore",D("file",name),"Settings backup restored",true);}));if(B(d,"game_running"))fields.Children.Add(Text("EVO is running. Save edits now, then close EVO and refresh to apply them.",13,false));
    };
    // Errors are passed to Error so that they do not escape the async event handler.
    files.SelectionChanged+=async (object s,SelectionChangedEventArgs e)=>{try{await load();}catch(Exception error){Error(error);}};
    // Export writes the backend response as UTF-8 JSON and does not flush drafts. Import asks for
    // confirmation and flushes drafts. It then sends the bundle with include_devices false and
    // rebuilds the page by calling GameSettings again, which clears parent.
    StackPanel transfer=(StackPanel)Section(card,"Import / export settings files").Content;WrapPanel fileControls=Bar(transfer);fileControls.Children.Add(Btn("Export game files",async ()=>{string path=OpenFile("JSON settings|*.json",true);if(path==null)return;Dictionary<string,object> exported=await Call("settings/export",null);File.WriteAllText(path,json.Serialize(exported),Encoding.UTF8);status.Text="Game files exported; use Presets to include saved Garage edits";}));fileControls.Children.Add(Btn("Import settings bundle",async ()=>{string path=OpenFile("JSON settings|*.json",false);if(path==null||MessageBox.Show(this,"Apply this settings bundle? Existing game values will be backed up. Saved Garage edits are kept separately.","Import settings",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;await FlushSettingsDrafts();Dictionary<string,object> bundle=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));await Act("settings/import",D("bundle",bundle,"include_devices",false),"Settings imported",false);await GameSettings(parent);}));
    // Shows the editor for the file selected when the page opens.
    await load();
  }
  /// <summary>Rebuilds the shown page; navigating saves the queued drafts first.</summary>
  Task Refresh(){return Navigate(current);}
  /// <summary>Queues the edited values of a settings file; the feedback tells when they are saved, while that editor is still shown.</summary>
  void MarkSettingsChanged(string file,Dictionary<string,object> values,TextBlock feedback,Func<bool> active){feedback.Text="Saving edits in Garage…";QueueSettingsDraft(file,values,()=>{if(active())feedback.Text="Saved in Garage · not applied to game";});}
  /// <summary>Keeps the newest values of each file and saves them once edits pause for a second (SaveSettingsDrafts).</summary>
  void QueueSettingsDraft(string file,Dictionary<string,object> values,Action saved){settingsDrafts[file]=json.Serialize(values);settingsDraftSaved=saved;if(settingsDraftTimer==null){settingsDraftTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};settingsDraftTimer.Tick+=delegate{SaveSettingsDrafts();};}settingsDraftTimer.Stop();settingsDraftTimer.Start();}
  /// <summary>
  /// Generation is checked after each of the two backend calls. The log box is added to the page
  /// itself, outside the Native Garage card.
  /// </summary>
  async Task DiagnosticsPage(int mine){Dictionary<string,object> d=await Call("diagnostics",null);if(mine!=generation)return;page.Children.Add(Text("Diagnostics",24,true));StackPanel card=Card(page,"Native Garage");card.Children.Add(Text("Windows WPF controls · private process pipes · no browser engine or UI web server.",14,true));TextBox box=Input("Diagnostics",json.Serialize(d),true);box.IsReadOnly=true;box.Height=250;card.Children.Add(box);WrapPanel tools=Bar(card);tools.Children.Add(Btn("Refresh",async ()=>await Navigate(current)));tools.Children.Add(Btn("Open data folder",()=>{OpenPath(S(d,"data",""));return Task.FromResult(0);}));tools.Children.Add(Btn("Restore official lobby URL",async ()=>await Act("backend/restore",null,"Official lobby URL restored",false)));Dictionary<string,object> l=await Call("log",null);if(mine!=generation)return;TextBox log=Input("Backend log",S(l,"text"),true);log.IsReadOnly=true;log.Height=220;page.Children.Add(log);}
}
