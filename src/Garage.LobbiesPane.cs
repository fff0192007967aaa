/*
 * Builds the online server browser for the Garage window: a filterable, sortable server table on
 * the left and a detail panel for the selected server. Server data arrives asynchronously from the
 * "LoadOnlineLobbies" call. applyResult normalizes each row's car list and precomputes display
 * labels, brushes and search text. draw then filters and sorts those rows into the table, and
 * details re-renders the selection. Filter and selection choices are copied into the window's
 * lobby* fields, and the local updatingFilters flag must be raised around programmatic control
 * changes so their change handlers skip draw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

public partial class Garage : Window {
 void BuildLobbies() {
  var cars=Rows(ajax,"evo_garage_cars");
  // Case-insensitive index of installed garage cars by id, used to turn server car ids into
  // labels; cars without an id are left out.
  var carById=new Dictionary<string,Dictionary<string,object>>(StringComparer.OrdinalIgnoreCase);
  foreach(var c in cars) {
   var cid=S(c,"id","");
   if(cid!="") carById[cid]=c;
  }
  // Snapshot of the window generation, compared again after the deferred focus call below.
  int mine=generation;
  List<Dictionary<string,object>> rows=new List<Dictionary<string,object>>();
  TextBox search=new TextBox{Padding=new Thickness(10,7,10,7),Margin=new Thickness(0,0,0,8),MaxWidth=520,HorizontalAlignment=HorizontalAlignment.Stretch};
  Button refresh=Btn("Refresh",async()=>await CheckOnline(false,false),new SolidColorBrush(Color.FromRgb(0,214,120)));
  TextBlock summary=Text("",12,false);
  TextBlock freshness=Text("",12,false);freshness.TextWrapping=TextWrapping.Wrap;freshness.Margin=new Thickness(0,0,0,8);
  TextBlock contentStatus=Text("",12,false);contentStatus.TextWrapping=TextWrapping.Wrap;
  CheckBox populated=new CheckBox{Content="Populated",VerticalAlignment=VerticalAlignment.Center},slots=new CheckBox{Content="Open slots",VerticalAlignment=VerticalAlignment.Center},unlocked=new CheckBox{Content="No password",VerticalAlignment=VerticalAlignment.Center},lowPing=new CheckBox{Content="Low ping",VerticalAlignment=VerticalAlignment.Center},missingOnly=new CheckBox{Content="Show if incomplete",VerticalAlignment=VerticalAlignment.Center},hideGarage=new CheckBox{Content="Hide EVO Garage",VerticalAlignment=VerticalAlignment.Center};
  ComboBox track=Select("Track",new[]{new Choice("","Any track",null)}),car=Select("Car",new[]{new Choice("","Any allowed",null)}.Concat(cars.OrderBy(CarLabel).Select(CarChoice))),sort=Select("Sort",new[]{new Choice("activity","Activity",null),new Choice("name","Name",null),new Choice("ping","Ping",null)});
  // Columns follow the key order passed to Table, so indexes 0–4 are name, track, players, access
  // and ping.
  DataGrid table=Table(LeftPane(360),rows,"name","track_label","players_label","access_label","ping_label"); table.IsReadOnly=true;table.SelectionMode=DataGridSelectionMode.Single;table.SelectionUnit=DataGridSelectionUnit.FullRow; table.RowStyle=(Style)FindResource("TableRow"); table.Columns[0].Header="Server";table.Columns[0].Width=new DataGridLength(1,DataGridLengthUnitType.Star);table.Columns[1].Width=new DataGridLength(1,DataGridLengthUnitType.Star);table.Columns[2].Header="Pl";table.Columns[2].Width=56;table.Columns[3].Header="Access";table.Columns[3].Width=82;table.Columns[4].Header="Ping";table.Columns[4].Width=82;
  StackPanel detail=new StackPanel();Panel().Children.Add(detail);
  // Shared by the closures below: the content-check flags and installedCars are replaced by
  // applyResult, and chosenCar keeps the user's join car across detail re-renders.
  bool updatingFilters=false,contentChecking=false,contentChecked=false;string chosenCar="";HashSet<string> installedCars=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Rebuilds the detail panel from scratch for the current table selection; with nothing selected,
  // the hint depends on whether any servers were loaded.
  Action details=()=>{detail.Children.Clear();var row=table.SelectedItem as Dictionary<string,object>;if(row==null){detail.Children.Add(Text(rows.Count==0?"No servers available yet. You can still join by address from the Online session.":"Select a server to see its cars and connection details.",12,false));return;}
   lobbySelectedAddress=LobbyAddress(row);
   var title=Text(S(row,"name",""),20,true);title.TextWrapping=TextWrapping.Wrap;detail.Children.Add(title);
   var address=Text(LobbyAddress(row),12,false);address.Foreground=Brush("Dim");detail.Children.Add(address);
   var facts=new WrapPanel{Margin=new Thickness(0,4,0,8)};detail.Children.Add(facts);
   facts.Children.Add(Fact(LobbyTrack(row),"Track"));facts.Children.Add(Fact(S(row,"session_label",""),"Session"));facts.Children.Add(Fact(S(row,"players_label",""),"Players"));facts.Children.Add(Fact(S(row,"ping_label",""),"Ping"));facts.Children.Add(Fact(S(row,"access_label",""),"Access"));
   // Car ids without a garage entry are shown as the raw id rather than dropped.
   var names=Arr(row,"cars").Select(x=>Convert.ToString(x)).ToList();var carLabel=Text("Allowed cars",14,true);carLabel.Margin=new Thickness(0,6,0,4);detail.Children.Add(carLabel);var allowed=Text(names.Count==0?"Not supplied. EVO confirms compatibility when you join.":String.Join(", ",names.Select(id=>carById.ContainsKey(id)?S(carById[id],"label",""):id)),12,false);allowed.TextWrapping=TextWrapping.Wrap;detail.Children.Add(allowed);
   // Missing entries are copied before car names are filled in from garage labels, so the rows
   // stored on the server dictionary are not modified.
   var contentInfo=Obj(Val(row,"content"));var missing=Rows(contentInfo,"missing").Select(x=>new Dictionary<string,object>(x)).ToList();foreach(var m in missing) if(S(m,"kind","")=="Car" && carById.ContainsKey(S(m,"id","")))m["name"]=S(carById[S(m,"id","")],"label","");
   var contentLabel=Text(S(contentInfo,"label","Content not checked"),14,true);if(missing.Count>0)contentLabel.Foreground=Brush("Warning");detail.Children.Add(contentLabel);
   if(missing.Count>0){var why=Table(detail,missing,"kind","name","reason");why.MinHeight=95;why.MaxHeight=220;why.Columns[0].Header="Type";why.Columns[0].Width=90;why.Columns[1].Header="Missing content";why.Columns[2].Header="Why";}
   detail.Children.Add(Text(S(contentInfo,"note",""),12,false));
   if(missing.Count>0){var get=Bar(detail);get.Children.Add(Btn("Open Mods & packages",()=>OpenPackages("available"),false));}
   // Join candidates need an id and a model, must pass LobbyAllows, and once content has been
   // checked must also be in the installed set reported by the check.
   var matching=cars.Where(x=>S(x,"id","")!="" && S(x,"model","")!="" && LobbyAllows(row,x) && (!contentChecked || installedCars.Contains(S(x,"id","")))).OrderBy(x=>S(x,"label","")).ToList();
   var joinBar=Bar(detail);
   // The previous choice is kept if it still matches this server; otherwise the car filter is the
   // preferred default. chosenCar is read back immediately so it reflects what the combo actually
   // selected.
   var chosen=matching.Any(x=>S(x,"id","")==chosenCar)?chosenCar:lobbyCarFilter;var joinCar=Select("Car for this lobby",matching.Select(x=>new Choice(S(x,"id",""),S(x,"label",""),x)),chosen);Field(joinBar,"Your car",joinCar,340);chosenCar=Convert.ToString(Selected(joinCar).Value);joinCar.SelectionChanged+=(s,e)=>chosenCar=Convert.ToString(Selected(joinCar).Value);
   // The button needs at least one matching car, a server IP and a positive TCP port. On click it
   // fetches the car with this server's track, then switches to the Drive pane's Online session.
   var open=Btn("Use this server",async()=>{var selected=Selected(joinCar).Data;await GetCar(S(selected,"id",""),S(selected,"model",""),LobbyTrack(row));Set("GaragePane","Drive");Set("DrivePane","Online");ShowServerMods(row);},true);open.IsEnabled=matching.Count>0 && S(row,"server_ip","")!="" && N(row,"server_tcp_port",0)>0;joinBar.Children.Add(open);
   if(matching.Count==0)detail.Children.Add(Text("None of your installed cars match this server’s published car list. Install a matching car or choose another server.",12,false));else detail.Children.Add(Text("Use this server opens the Online session, where you can enter a password and join.",12,false));
   // Only flags fullness when max_players is known, for example 16 of 16 players.
   if(N(row,"max_players",0)>0 && N(row,"players",0)>=N(row,"max_players",0))detail.Children.Add(Text("This server was full when its player count was recorded.",12,false));
  };
  // Skips work while filters are being set in code; otherwise it copies every filter control into
  // the lobby* fields before filtering.
  Action draw=()=>{if(updatingFilters)return;lobbyQuery=search.Text;lobbyTrackFilter=Convert.ToString(Selected(track).Value);lobbyCarFilter=Convert.ToString(Selected(car).Value);lobbySort=Convert.ToString(Selected(sort).Value);lobbyHasPlayers=populated.IsChecked==true;lobbyOpenSlots=slots.IsChecked==true;lobbyNoPassword=unlocked.IsChecked==true;lobbyMissingOnly=missingOnly.IsChecked==true;lobbyLowPing=lowPing.IsChecked==true;lobbyHideGarage=hideGarage.IsChecked==true;
   // Falls back to the last address shown in details so the selection can survive a data reload
   // that clears the table.
   var selectedAddress=LobbyAddress(table.SelectedItem as Dictionary<string,object>??new Dictionary<string,object>());if(selectedAddress=="")selectedAddress=lobbySelectedAddress;
   var terms=search.Text.Split(new[]{' ','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries);var selectedCar=Selected(car).Data;
   // Every search term must appear in search_text (AND match, case-insensitive). Low ping means a
   // known ping below 100 ms. "Open slots" requires a known max_players above the current count.
   IEnumerable<Dictionary<string,object>> q=rows.Where(x=>terms.All(term=>S(x,"search_text","").IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0) && (lobbyTrackFilter=="" || S(x,"track_label","")==lobbyTrackFilter) && (lobbyCarFilter=="" || LobbyAllows(x,selectedCar)) && (!lobbyHasPlayers || N(x,"players",0)>0) && (!lobbyOpenSlots || (N(x,"max_players",0)>0 && N(x,"players",0)<N(x,"max_players",0))) && (!lobbyNoPassword || !B(x,"locked")) && (!lobbyLowPing || (N(x,"ping",0)>0 && N(x,"ping",0)<100)) && (!lobbyMissingOnly || Rows(Obj(Val(x,"content")),"missing").Count>0) && (!lobbyHideGarage || !B(x,"evo_garage")));
   // EVO Garage servers sort first under every mode. For ping sorting, unknown pings (0) become
   // double.MaxValue, so a 45 ms server precedes an unpinged one, and ties go to more players.
   // Activity sorts by players descending, then name.
   var badgeSorted=q.OrderByDescending(x=>B(x,"evo_garage"));q=lobbySort=="name"?badgeSorted.ThenBy(x=>S(x,"name",""),StringComparer.OrdinalIgnoreCase):lobbySort=="ping"?badgeSorted.ThenBy(x=>N(x,"ping",0)>0?N(x,"ping",0):double.MaxValue).ThenByDescending(x=>N(x,"players",0)):badgeSorted.ThenByDescending(x=>N(x,"players",0)).ThenBy(x=>S(x,"name",""),StringComparer.OrdinalIgnoreCase);
   // Reselects the server with the remembered address if it survived filtering, else the first
   // row, then refreshes details.
   var list=q.ToList();table.ItemsSource=list;table.SelectedItem=list.FirstOrDefault(x=>LobbyAddress(x)==selectedAddress)??list.FirstOrDefault();summary.Text=list.Count+" of "+rows.Count+" servers"+(list.Count==0&&rows.Count>0?" · Try a broader search or clear filters.":"");details();};
  TextChangedEventHandler textDraw=(s,e)=>draw();SelectionChangedEventHandler choiceDraw=(s,e)=>draw();RoutedEventHandler checkDraw=(s,e)=>draw();search.TextChanged+=textDraw;track.SelectionChanged+=choiceDraw;car.SelectionChanged+=choiceDraw;sort.SelectionChanged+=choiceDraw;populated.Click+=checkDraw;slots.Click+=checkDraw;unlocked.Click+=checkDraw;lowPing.Click+=checkDraw;missingOnly.Click+=checkDraw;hideGarage.Click+=checkDraw;table.SelectionChanged+=(s,e)=>details();
  // Resets every control under the guard so only the single draw at the end runs; this also
  // overwrites the lobby* filter fields with defaults.
  updatingFilters=true;search.Text="";track.SelectedIndex=0;car.SelectedIndex=0;sort.SelectedIndex=0;populated.IsChecked=false;slots.IsChecked=false;unlocked.IsChecked=false;missingOnly.IsChecked=false;lowPing.IsChecked=false;hideGarage.IsChecked=false;updatingFilters=false;draw();
  var clear=Btn("Clear filters",()=>{updatingFilters=true;search.Text="";track.SelectedIndex=0;car.SelectedIndex=0;sort.SelectedIndex=0;populated.IsChecked=false;slots.IsChecked=false;unlocked.IsChecked=false;missingOnly.IsChecked=false;lowPing.IsChecked=false;hideGarage.IsChecked=false;updatingFilters=false;draw();return Task.FromResult(0);});var searchBar=Bar(LeftPane(360));searchBar.Children.Add(search);searchBar.Children.Add(clear);searchBar.Children.Add(refresh);LeftPane(360).Children.Add(freshness);LeftPane(360).Children.Add(contentStatus);LeftPane(360).Children.Add(summary);
  var filterBar=Bar(LeftPane(360));filterBar.Width=340;filterBar.Children.Add(track);filterBar.Children.Add(car);filterBar.Children.Add(sort);filterBar.Children.Add(lowPing);filterBar.Children.Add(populated);filterBar.Children.Add(slots);filterBar.Children.Add(unlocked);filterBar.Children.Add(missingOnly);filterBar.Children.Add(hideGarage);
  // Applies a load result: content-check state and installed car ids come first because row
  // normalization and details depend on them.
  Action<Dictionary<string,object>> applyResult=result=>{contentChecking=B(result,"content_checking");contentChecked=B(result,"content_checked");installedCars=new HashSet<string>(Arr(result,"client_car_ids").Select(x=>Convert.ToString(x)),StringComparer.OrdinalIgnoreCase);contentStatus.Text=contentChecking?"Checking your game’s content in the background…":contentChecked?"Content checked against your game’s presets, track layouts and advertised packages.":"Content check unavailable: "+S(result,"content_error","Game files could not be read");
   var pool=Arr(result,"car_pool").Select(x=>Convert.ToString(x)).ToList();
   rows=Rows(result,"servers");
   // Server car entries are either ids or integer indexes into car_pool; indexes outside the pool
   // are ignored, and empty or duplicate ids are removed.
   foreach(var row in rows){var ids=new List<string>();foreach(var item in Arr(row,"cars")){if(item is string)ids.Add((string)item);else {int idx;if(int.TryParse(Convert.ToString(item),out idx)&&idx>=0&&idx<pool.Count)ids.Add(pool[idx]);}}row["cars"]=ids.Where(x=>x!="").Distinct().ToArray();
   // Precomputes grid labels and styling. Players with no max become "3 / ?". Ping colors step at
   // 0, 60 and 150 ms. Occupancy is a percentage capped at 100, e.g. 12 of 16 gives 75.
   row["track_label"]=LobbyTrack(row);row["session_label"]=S(row,"session",S(row,"game_mode","Unknown"));row["players_label"]=N(row,"players",0).ToString("0")+" / "+(N(row,"max_players",0)>0?N(row,"max_players",0).ToString("0"):"?");row["ping_label"]=N(row,"ping",0)>0?N(row,"ping",0).ToString("0")+" ms":"—";row["access_label"]=B(row,"locked")?"Password":"Open";double ping=N(row,"ping",0);row["_pingBrush"]=new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(ping<=0?"#454F5C":ping<=60?"#28633E":ping<=150?"#79601D":"#963F36"));row["_garageBadge"]=B(row,"evo_garage")?Visibility.Visible:Visibility.Collapsed;row["_occupancy"]=N(row,"max_players",0)>0?Math.Min(100,100*N(row,"players",0)/N(row,"max_players",0)):0;
   var content=Obj(Val(row,"content"));row["content_label"]=S(content,"label","Unknown");row["sub_label"]=S(row,"access_label","")+" · "+S(row,"session_label","")+" · "+S(row,"content_label","");
   // Underscores are turned into spaces for word matching, and the raw ids are appended again
   // afterwards so searches containing underscores still hit.
   row["search_text"]=String.Join(" ",new[]{S(row,"name",""),S(row,"track_label",""),S(row,"session_label",""),LobbyAddress(row),String.Join(" ",ids.Select(id=>carById.ContainsKey(id)?S(carById[id],"label",""):id)),String.Join(" ",ids),String.Join(" ",Rows(content,"missing").Select(x=>S(x,"name","")))}).Replace('_',' ')+" "+String.Join(" ",ids);
   }
   // Rebuilds the track list from the new rows while keeping the current filter. A track that
   // disappeared is re-added as "unavailable" so First always finds the kept value, including ""
   // for Any track.
   updatingFilters=true;var keep=lobbyTrackFilter;track.Items.Clear();track.Items.Add(new Choice("","Any track",null));foreach(var name in rows.Select(x=>S(x,"track_label","")).Distinct().OrderBy(x=>x,StringComparer.OrdinalIgnoreCase))track.Items.Add(new Choice(name,name,null));if(keep!="" && !track.Items.Cast<Choice>().Any(x=>Convert.ToString(x.Value)==keep))track.Items.Add(new Choice(keep,keep+" · unavailable",null));track.SelectedItem=track.Items.Cast<Choice>().First(x=>Convert.ToString(x.Value)==keep);updatingFilters=false;
   // captured_at is Unix seconds, shown in the user's local time with the short general format.
   var meta=Obj(Val(result,"servers_meta"));string captured="";if(N(meta,"captured_at",0)>0)captured=DateTimeOffset.FromUnixTimeSeconds((long)N(meta,"captured_at",0)).LocalDateTime.ToString("g",CultureInfo.CurrentCulture);
   freshness.Text=(B(meta,"official_available")?(B(meta,"cached")?"Official lobby snapshot"+(captured==""?"":" · "+captured)+". ":"Official lobby list updates through EVO. "):"Official lobby list unavailable. ")+"Directory listings refresh in the background. Saved player counts and pings may be out of date.";
   // An empty server list replaces the freshness message entirely.
   if(rows.Count==0)freshness.Text="No saved official list or directory listings are available. Capture the EVO list below, or join by address from Drive.";
   draw();
  };
  // Refresh is disabled while the request is pending.
  Func<bool,bool,Task> load=async(cached,recheck)=>{refresh.IsEnabled=false;var r=await O("LoadOnlineLobbies",new{cached=cached,recheckContent=recheck});refresh.IsEnabled=true;applyResult(r);};
  // The first load asks for cached data without rechecking content.
  Wait(async()=>await load(true,false));
  // Deferred until after layout; skipped if the window generation moved on since this pane was
  // built.
  Dispatcher.BeginInvoke(new Action(()=>{if(mine==generation)search.Focus();}));
 }
}
