/*
 * Handlers behind the event screen of the Garage window: launching and closing an event, drawing
 * and reloading its leaderboard, submitting times, syncing, copying share text and toggling
 * automatic posting. Most actions send a request through Call or Act, then await the
 * caller-supplied refreshBoard so the board redraws, and finally report the outcome in status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window {
#pragma warning disable CS4014
private async Task Launch(Dictionary<string,object> c){await Act("challenges/launch",D("id",S(c,"id","")),"Starting event session…",false);}
/// <summary>
/// The close request is sent only when the user answers Yes; any other answer leaves the event
/// untouched.
/// </summary>
private async Task CloseEvent(Dictionary<string,object> c){if(MessageBox.Show(this,"Close this event and stop accepting times? The leaderboard will remain available.","Close event",MessageBoxButton.YesNo)==MessageBoxResult.Yes) await Act("challenges/close",D("id",S(c,"id","")),"Event closed",true);}
private void DrawBoard(Dictionary<string,object> data, StackPanel boardPanel){
 // Each leaderboard row is reshaped into display columns; the gap value is divided by 1000 and
 // shown with three decimals behind a plus sign.
 boardPanel.Children.Clear(); var rows=Rows(data,"leaderboard").Select(x=>D("rank",Val(x,"rank",null),"driver",S(x,"name",""),"lap",Lap(N(x,"ms",0)),"gap","+"+(N(x,"gap",0)/1000).ToString("0.000"),"source",S(x,"evidence",""))).ToList();
 if(rows.Count==0){ boardPanel.Children.Add(Text("No times posted yet. Set the first personal best.",13,false)); return;} Table(boardPanel,rows,new[]{"rank","driver","lap","gap","source"});
}
private async Task LoadBoard(Dictionary<string,object> c, Action<Dictionary<string,object>> drawBoard, int mine, int local, Func<int> detailGeneration, TextBlock syncMessage){
 // The generation values captured before the await are compared with the current ones, so a
 // response that arrives after the view has changed is dropped instead of overwriting newer
 // content.
 Dictionary<string,object> data=await Call("challenges/detail",D("id",S(c,"id",""))); if(mine!=generation||local!=detailGeneration()) return;
 drawBoard(data);
 // If the response has no sync object or message, the default text is shown.
 if(syncMessage!=null) syncMessage.Text=S(Obj(Val(data,"sync",null)),"message","Automatic posting is off.");
}
private async Task Reload(Func<Task> refreshBoard){await refreshBoard();}
private void ResultChosen(ComboBox results, TextBox time){time.Text=S(Selected(results).Data,"time","");}
private async Task Submit(Dictionary<string,object> c, ComboBox results, TextBox time, CheckBox attest, Func<Task> refreshBoard){
 var result=await Call("challenges/submit",D("id",S(c,"id",""),"result",Selected(results).Value,"time",time.Text,"attest",attest.IsChecked==true));
 await refreshBoard();
 // The improved flag decides which message is shown; the board has already been refreshed at this
 // point.
 status.Text=B(result,"improved")?"New personal best posted":"An equal or faster best time is already saved";
}
private async Task SyncResults(Func<Task> refreshBoard){
 var result=await Call("challenges/sync",null);
 await refreshBoard();
 status.Text=S(result,"message","");
}
private Task CopyLink(string share){Clipboard.SetText(share);status.Text="Event link copied";return Task.FromResult(0);}
private Task CopyPost(Dictionary<string,object> c, string share){
 // The post is built as lines for title, car and track/layout, then weather, grip and hour as
 // "HH:00", then description and link.
 Clipboard.SetText(S(c,"title","")+"\n"+S(c,"car_label","")+" · "+S(c,"track","")+" / "+S(c,"layout","")+"\n"+S(c,"weather","")+" · "+S(c,"grip","")+" · "+S(c,"hour","")+":00\n"+S(c,"description","")+"\nCompete and view best times: "+share);
 status.Text="Event post copied";return Task.FromResult(0);
}
private async void AutoPostingChanged(Dictionary<string,object> c, CheckBox auto, CheckBox attest, Func<Task> refreshBoard){
 // On any failure the box is flipped back to undo the user's click, and the error is reported.
 try{ await Call("challenges/auto-sync",D("id",S(c,"id",""),"enabled",auto.IsChecked==true,"attest",attest.IsChecked==true)); await refreshBoard(); }
 catch(Exception ex){ auto.IsChecked=!(auto.IsChecked==true); Error(ex); }
}
#pragma warning restore CS4014
}
