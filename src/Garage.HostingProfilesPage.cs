/*
 * Builds the local server hosting page and keeps it up to date. Hosting fetches the setup state
 * and the profile list with one "hosting" call. It draws the installation card and its setup
 * actions, then a split view: the profile list with start, stop and delete on the left, and an
 * editor on the right that Edit fills for the chosen profile or a new one. A repeating call to the
 * same endpoint refreshes the running state and log while the page is current. Edit builds a form
 * from the profile's values, using defaults where a value is missing, and Save posts every field
 * back and then rebuilds the page through Navigate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window {
  /// <summary>
  /// Captures the page generation before the first await, so that a reply arriving after another
  /// page build can be recognised and dropped.
  /// </summary>
  async Task Hosting() {
    int mine = generation;
    Dictionary<string,object> d=await Call("hosting",null);
    // If generation changed during the request, nothing is drawn, so an old reply cannot add
    // controls to a newer page.
    if(mine!=generation)return;PageTitle("Local server hosting",null);Dictionary<string,object> setup=Obj(Val(d,"setup",null));
    // When setup is ready, the box is a plain section that shows the server directory; otherwise
    // it is a setup card that shows the error text.
    StackPanel box=B(setup,"ready")?(StackPanel)Section(page,"Server installation").Content:Card(page,"Set up the dedicated server"); box.Children.Add(Text(B(setup,"ready")?S(setup,"directory",""):S(setup,"error",""),13,false));
    WrapPanel actions=Bar(box); actions.Children.Add(Btn("Install / manage in Steam",()=>Act("hosting/install",null,null,false),true));
    actions.Children.Add(Btn("Refresh",()=>Navigate(current)));actions.Children.Add(Btn("Open log folder",()=>Act("hosting/setup",D("action","logs"),"Log folder opened",false)));
    actions.Children.Add(Btn("Official setup guide",()=>Act("hosting/setup",D("action","guide","directory",S(setup,"directory","")),null,false)));
    // The folder box starts with the current directory and is only sent when "Use folder" is
    // pressed, so typing alone changes nothing.
    TextBox folder=Input("Dedicated server folder",S(setup,"directory",""),false);Field(box,"Use an existing server installation",folder,650);
    Bar(box).Children.Add(Btn("Use folder",()=>Act("hosting/setup",D("action","folder","folder",folder.Text),"Folder saved",false)));
    StackPanel left=new StackPanel();StackPanel right=new StackPanel();page.Children.Add(Split(left,right,340));
    ListBox list=new ListBox{MinHeight=150,MaxHeight=500};left.Children.Add(list);
    // Each profile row becomes a Choice labelled by its name, or "New server" if it has none. The
    // edit delegate always renders into the right-hand panel, which is what Edit's Tag check
    // relies on.
    List<Dictionary<string,object>> profiles=Rows(d,"profiles");list.ItemsSource=profiles.Select(p=>new Choice(p,S(p,"name","New server"),null)).ToList();Func<Dictionary<string,object>,Task> edit=p=>Edit(right,p);
    Bar(left).Children.Add(Btn("+ New server",()=>edit(new Dictionary<string,object>()),true));
    list.SelectionChanged+=async(_,__)=>{if(list.SelectedItem is Choice c)await edit((Dictionary<string,object>)c.Value);};
    // Returns null when nothing is selected; the start and delete buttons then skip their request.
    WrapPanel actions2=Bar(left); Func<Dictionary<string,object>> selected=()=>list.SelectedItem is Choice c?(Dictionary<string,object>)c.Value:null;
    actions2.Children.Add(Btn("Start server",()=>{Dictionary<string,object> p=selected();return p==null?null:Act("hosting/start",D("id",S(p,"id","")),"Server launched",false);},true));
    // Stop sends no profile id, unlike Start and Delete.
    actions2.Children.Add(Btn("Stop server",()=>Act("hosting/stop",null,"Server stopped",false)));
    actions2.Children.Add(Btn("Delete profile",()=>{Dictionary<string,object> p=selected();return p==null?null:Act("hosting/profiles",D("action","delete","id",S(p,"id","")),null,true);}));
    TextBlock state=Text("",12,false);left.Children.Add(state);TextBox log=Input("Server log","",true);log.IsReadOnly=true;log.Height=210;left.Children.Add(log);
    // The refresh stops once the current page is no longer "hosting". Example: running=true,
    // owned=false, name "Main" shows "Main running · already running".
    Poll(async()=>{if(current!="hosting")return;Dictionary<string,object> x=await Call("hosting",null);if(state!=null)state.Text=B(x,"running")?S(x,"name","Server")+" running · "+(B(x,"owned")?"started by Garage":"already running"):"Server stopped";if(log!=null)log.Text=S(x,"log","");},3);
    // Runs after the SelectionChanged handler is attached, so selecting the first profile also
    // opens it in the editor.
    if(list.Items.Count>0)list.SelectedIndex=0;
  }
  /// <summary>
  /// Options are fetched on every open, and the panel is cleared so switching profiles replaces the
  /// editor instead of stacking another. The panel's Tag names the last profile opened, so a late
  /// reply for an earlier one is dropped.
  /// </summary>
  async Task Edit(StackPanel right,Dictionary<string,object> p){right.Tag=p;Dictionary<string,object> options=await Call("hosting/setup",null);if(right.Tag!=p)return;right.Children.Clear();Section(right,"Server profile");TextBox name=Input("Name",S(p,"name","Main Showroom Server"),false);
    // Ports, mode and player count fall back to fixed defaults (17777, 17778, 8080, "coop", 16)
    // when the profile lacks them, as happens for a new profile.
    Field(right,"Server name",name,420);Field(right,"What players see in Server Browser. Keep it short.",null,0);TextBox port=Input("Game port",S(p,"port","17777"),false),query=Input("Query port",S(p,"query_port","17778"),false),ws=Input("WebSocket port",S(p,"websocket_port","8080"),false);Row(right,"Ports (change only when required)",port,"Server connection",query,"Browser listing",ws,"EVO controller");ComboBox mode=Combo(Rows(options,"modes"),S(p,"mode","coop"),false);CheckBox modRequired=Check("TokyoRaider required for surface sync",B(p,"mod_required"));Field(right,"How vehicles are started",mode,420);Field(right,"Server rule",null,0);right.Children.Add(modRequired);TextBox max=Input("Max players",S(p,"max_players","16"),false),password=Input("Join password",S(p,"password",""),false),folder=Input("Server folder",S(p,"server_directory",""),false);
    // The current folder text is sent with the request; the box is only updated when the reply
    // names a non-empty folder, so an empty reply leaves it as it was.
    Field(right,"Maximum players",max,220);Field(right,"Server password (blank = public)",password,220);Field(right,"Server files",folder,560);Bar(right).Children.Add(Btn("Choose server folder",async()=>{Dictionary<string,object> d=new Dictionary<string,object>();d["folder"]=folder.Text;Dictionary<string,object> r=await Call("hosting/choose",d);if(S(r,"folder","")!="")folder.Text=S(r,"folder","");}));
    // "Race switch" is the inverse of player_only: it is checked when player_only is false. "Start
    // this server now" defaults to checked, so saving launches the server unless it is cleared.
    CheckBox allowAi=Check("Tracks AI",B(p,"allow_ai")),raceSwitch=Check("Race switch",!B(p,"player_only")),verbose=Check("Detailed log",B(p,"verbose")),publish=Check("Public join details web page",B(p,"publish")),life=Check("Keep running after Garage closes",B(p,"continue_running")),start=Check("Start this server now",true);
    Row(right,"Surfaces and gameplay",allowAi,"Track AI surfaces",raceSwitch,"Enable race switching",verbose,"Write detailed support log");Row(right,"Convenience and lifetime",publish,"Enable browser-loadable join page",life,"Keep server running after Garage closes",start,"Start immediately after creation");
    // A new profile is sent with an empty id. Ports and counts are sent as the raw text of their
    // boxes, and player_only is stored as the opposite of the race switch. The reply's "started"
    // flag picks the status message, and the page is then rebuilt.
    WrapPanel acts=Bar(right);acts.Children.Add(Btn("Save profile",async()=>{Dictionary<string,object>d=new Dictionary<string,object>();d["action"]="save";d["id"]=S(p,"id","");d["name"]=name.Text;d["port"]=port.Text;d["query_port"]=query.Text;d["websocket_port"]=ws.Text;d["mode"]=mode.SelectedValue;d["mod_required"]=modRequired.IsChecked==true;d["max_players"]=max.Text;d["password"]=password.Text;d["server_directory"]=folder.Text;d["allow_ai"]=allowAi.IsChecked==true;d["player_only"]=raceSwitch.IsChecked==false;d["verbose"]=verbose.IsChecked==true;d["publish"]=publish.IsChecked==true;d["continue_running"]=life.IsChecked==true;d["start"]=start.IsChecked==true;Dictionary<string,object> r=await Call("hosting/profiles",d);status.Text=B(r,"started")?"Server launched":"Server profile saved";await Navigate("hosting");},true));
    // Cancel discards the form by rebuilding the whole hosting page.
    acts.Children.Add(Btn("Cancel",()=>Navigate("hosting")));}
}
