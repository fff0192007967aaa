/*
 * Builds the Garage's mods page and news page. Each page gets its data through Call, then checks
 * after every await that generation still equals the value it captured, and stops building if it
 * has changed. Buttons that change game setup run an action through Act and then navigate to the
 * current page again, so the page is rebuilt with fresh status.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window {
 async Task OpenStore(){
  await Navigate("Store");
 }
 async Task OpenDriftCamera(){
  await Navigate("Drift camera");
 }
 /// <summary>
 /// Rebuilds whichever page is current by navigating to it again.
 /// </summary>
 async Task Reload(){
  await Navigate(current);
 }
 async Task ModsPage(int mine){
  var support=await Call("plugins");
  // The plugin status is fetched before anything is drawn, so the Native plugins section shows
  // this snapshot even though the card and content page make their own calls in between.
  if(mine!=generation)return;
  PageTitle("Mods & packages","Install, organise and manage your content.");
  var bar=Bar(page);
  bar.Children.Add(Btn("Install mods",AddMods,true));
  bar.Children.Add(Text("You can also drop mod files anywhere in Garage.",12,false));
  // ModSupportCard makes its own call and draws nothing when a newer navigation started meanwhile;
  // the page stops there too.
  await ModSupportCard(page);
  if(mine!=generation)return;
  await ContentPage(mine,bar);
  if(mine!=generation)return;
  Bar(page).Children.Add(Btn("Browse the Store",OpenStore,false));
  var plugins=Section(page,"Native plugins");var host=(StackPanel)plugins.Content;
  // Two separate flags form one status line, for example "ASI loader missing · EVO closed".
  host.Children.Add(Text((B(support,"loader_present")?"ASI loader present":"ASI loader missing")+" · "+(B(support,"running")?"Close EVO to toggle plugins":"EVO closed"),12,false));
  var table=Table(host,Rows(support,"plugins"),"name","id","enabled","size");
  var pluginBar=Bar(host);
  // Toggle reads the table's selection when clicked, not when the page is built.
  var toggle=Btn("Enable / disable selected plugin",new PluginToggle{table=table,owner=this}.Toggle,false);
  pluginBar.Children.Add(toggle);
  pluginBar.Children.Add(Btn("Adjust drift camera",OpenDriftCamera,false));
  pluginBar.Children.Add(Btn("Refresh",Reload,false));
 }
 async Task ModSupportCard(StackPanel parent){
  // The generation is captured here, not passed in, so the card checks against the value current
  // when the card itself starts.
  var mine=generation;var support=await Call("modding/status");
  if(mine!=generation)return;
  var card=Card(parent,"Game modding support");
  card.Children.Add(Text(S(support,"message",""),14,true));
  card.Children.Add(Text(
   "Camera, UI loader and telemetry are included. Installing a Store or dropped mod "+
   "sets them up automatically. Your camera tuning and saved HUD options are kept.",
   12,false));
  if(B(support,"camera_disabled"))card.Children.Add(Text(
   "Drift Camera is disabled; enable it under Native plugins when you want it.",12,false));
  foreach(var problem in Arr(support,"conflicts"))card.Children.Add(Text(Convert.ToString(problem),12,false));
  var tools=Bar(card);
  // Only the label depends on ready; both labels run the same SetupTools action.
  var install=Btn(B(support,"ready") ? "Check / repair tools" : "Set up all tools",SetupTools,true);
  // While EVO is running, the install, repair and loader-switch buttons are all disabled.
  install.IsEnabled=!B(support,"running");tools.Children.Add(install);
  if(B(support,"running"))card.Children.Add(Text("Close EVO before installing or repairing tools.",12,false));
  var repair=Btn("Repair track registrations",RepairTracks,false);repair.IsEnabled=!B(support,"running");
  tools.Children.Add(repair);
  card.Children.Add(Text(
   "In EVO, move the mouse to the screen's right edge and enable Drift Camera or Modern Telemetry in the app drawer. "+
   "If the drawer is missing, try the alternate UI loader with EVO closed.",
   12,false));
  var alt=Btn(B(support,"alternate") ? "Use standard UI loader" : "Drawer missing? Try alternate loader",async()=>{
   // Sends the opposite of the current alternate flag. If alternate is true, false is sent, which
   // switches back to the standard loader. The page is then rebuilt to show the new state.
   await Act("modding/setup",D("alternate",!B(support,"alternate")),"UI loader switched · restart EVO");
   await Navigate(current);
  },false);
  alt.IsEnabled=!B(support,"running");tools.Children.Add(alt);
 }
 async Task SetupTools(){await Act("modding/setup",null,"Tools installed · launch EVO and open the UI App Loader drawer");await Navigate(current);}
 async Task RepairTracks(){await Act("modding/repair-tracks",null,"Installed tracks registered in EVO");await Navigate(current);}
 async Task NewsPage(int mine){
  var feed=await Call("news");
  if(mine!=generation)return;
  PageTitle("News","Updates and announcements from the EVO Garage team.");
  // Any source other than "online" adds a dimmed note that names the source the posts came from.
  if(S(feed,"source","")!="online"){
   var note=Text("The news feed could not be reached, so these are the "+S(feed,"source","")+" posts.",12,false);
   note.Foreground=Brush("Dim");page.Children.Add(note);}
  var posts=Rows(feed,"posts");
  foreach(var p in posts){
   var card=Card(page);
   var unread=B(p,"unread");
   // A date in year-month-day form is shown as day, full month name and year in the user's
   // culture. Any other text is shown as received. Either way it is then uppercased.
   string date=DateTime.TryParseExact(S(p,"date",""),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)?d.ToString("d MMMM yyyy",CultureInfo.CurrentCulture):S(p,"date","");
   var dateLine=Text((unread?"NEW · ":"")+date.ToUpperInvariant(),12,true);
   dateLine.FontSize=11;dateLine.Foreground=Brush(unread?"Accent":"Dim");dateLine.Margin=new Thickness(0,0,0,6);
   card.Children.Add(dateLine);
   var title=Text(S(p,"title",""),24,true);title.TextWrapping=TextWrapping.Wrap;card.Children.Add(title);
   var body=Text(S(p,"body",""),14,false);body.TextWrapping=TextWrapping.Wrap;body.MaxWidth=860;
   body.HorizontalAlignment=HorizontalAlignment.Left;body.LineHeight=22;card.Children.Add(body);
   var link=S(p,"link","");
   if(link.StartsWith("https://"))Bar(card).Children.Add(Btn("Read more",()=>{OpenPath(link);return Task.FromResult(0);},false));
  }
  // The empty message is added only after the loop, when there were no posts to draw.
  if(posts.Count==0)page.Children.Add(Text("No news yet.",14,false));
  // Seeing the page marks all of its posts as read: clear the red dot
  // immediately and let the server keep the state for the next launch.
  var ids=posts.Where(x=>B(x,"unread")).Select(x=>(object)S(x,"id","")).ToArray();
  if(ids.Length>0){await Call("news/read",D("ids",ids));SetNewsBadge(0);}
 }
}
