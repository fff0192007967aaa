/*
 * Edits and drives server hosting profiles from a window panel, sending each action to the owner's
 * Act call with an endpoint name, a payload and a status message. Edit rebuilds the right-hand
 * card as a form over a copy of the chosen profile, called a draft. Every control writes its value
 * back into that draft, and nothing is sent until Save posts the whole draft to hosting/save.
 * Selecting a profile in the list, or adding a new one, leads into Edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class Garage : Window {
private sealed partial class HostingScope {
public async Task UseFolder(){await owner.Act("hosting/setup",D("action","folder","path",folder.Text),"Server folder saved",true);}
/// <summary>
/// Opens the editor on the "defaults" entry of d, so a new profile starts with no id and gets the
/// "New server" title.
/// </summary>
public async Task AddServer(){await edit(Obj(Val(d,"defaults",null)));}
/// <summary>
/// Selections that are not a Choice, including a cleared selection, are ignored.
/// </summary>
public async void OnProfileSelected(object sender,EventArgs args){var item=list.SelectedItem as Choice;if(item!=null)await edit(item.Data);}
public async Task StartServer(){await owner.Act("hosting/start",D("id",S(selectedProfile(),"id","")),"Server is starting…",false);}
public async Task StopServer(){await owner.Act("hosting/stop",D("id",S(selectedProfile(),"id","")),"Server stopped",false);}
/// <summary>
/// Only a Yes answer sends the delete request.
/// </summary>
public async Task DeleteProfile(){var profile=selectedProfile();if(MessageBox.Show(owner,"Delete "+S(profile,"name","")+"?","Delete server profile",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;await owner.Act("hosting/delete",D("id",S(profile,"id","")),"Profile deleted",true);}
public async Task Edit(Dictionary<string,object> profile){
// The draft is a separate dictionary, so edits change the passed profile's entries only after a
// save and reload.
right.Children.Clear();var c=owner.Card(right,S(profile,"id","")==""?"New server":"Edit server");var form=owner.Bar(c);var draft=new Dictionary<string,object>(profile);
// Numbers are checked only when the box loses focus. If Integer throws, for example on "24" for
// the hour range 0 to 23, the box goes back to the last accepted draft value and the message is
// shown in the status bar.
Action<string,string,int,int> number=(key,title,min,max)=>{var t=owner.Input(title,S(draft,key,""),false);owner.Field(form,title,t,240);t.LostFocus+=(s,e)=>{try{draft[key]=Integer(t,title,min,max);}catch(Exception ex){t.Text=S(draft,key,"");owner.status.Text=ex.Message;}};};
Action<string,string> text=(key,title)=>{var t=owner.Input(title,S(draft,key,""),false);owner.Field(form,title,t,320);t.TextChanged+=(s,e)=>draft[key]=t.Text;};
Action<string,string> check=(key,title)=>{var cb=owner.Check(title,B(draft,key));c.Children.Add(cb);cb.Click+=(s,e)=>draft[key]=cb.IsChecked==true;};
text("name","Server name");
var tracks=owner.Select("Server track",Rows(d,"tracks").Select(x=>new Choice(Val(x,"index",null),S(x,"label",""),x)),Val(draft,"track_index",null));owner.Field(form,"Track / layout",tracks,320);
// A track change creates the track folders right away, before Save. The draft index is set
// before that call, so it stays even if the call fails.
tracks.SelectionChanged+=async(s,e)=>{try{draft["track_index"]=Selected(tracks).Value;await owner.Act("hosting/setup",D("action","track","track_index",draft["track_index"]),"Track folders created",false);}catch(Exception ex){owner.status.Text=ex.Message;}};
number("max_players","Player slots",1,90);number("practice_duration","Session seconds",60,604800);number("tcp_port","Game port TCP + UDP",1024,65535);number("http_port","HTTP status port",1024,65535);number("tod_hour","Time · hour",0,23);number("tod_minute","Minute",0,59);number("time_mult","Time speed · 0 freezes clock",0,60);
var options=Obj(Val(d,"options",null));
// "CUSTOM" is left out of every option list, and labels swap underscores for spaces, so
// "weather_behaviour" shows as "weather behaviour".
foreach(var name in new[]{"weather","weather_behaviour","grip","tuning"}){var combo=owner.Strings(name,Arr(options,name).Where(x=>Convert.ToString(x)!="CUSTOM"),Val(draft,name,null));owner.Field(form,name.Replace('_',' '),combo,240);combo.SelectionChanged+=(s,e)=>draft[name]=Selected(combo).Value;}
foreach(var name in new[]{"driver_password","admin_password"}){var pass=new PasswordBox{Password=S(draft,name,"")};owner.Field(form,name.Replace('_',' '),pass,240);pass.PasswordChanged+=(s,e)=>draft[name]=pass.Password;}
check("no_lobby","Private · hide from public server browser");check("cycle","Repeat session");check("penalties","Enable track-cut penalties");
var section=owner.Section(c,"Allowed cars");var panel=(StackPanel)section.Content;var allow=owner.Check("Allow every stock car",B(draft,"allow_kunos"));panel.Children.Add(allow);allow.Click+=(s,e)=>draft["allow_kunos"]=allow.IsChecked==true;
var selected=new HashSet<string>(Arr(draft,"cars").Select(x=>Convert.ToString(x)));
// Each click replaces draft["cars"] with a new array built from the set, rather than changing the
// array taken from the profile.
foreach(var car in Rows(d,"cars")){var id=S(car,"id","");var cb=owner.Check(S(car,"label",""),selected.Contains(id));panel.Children.Add(cb);cb.Click+=(s,e)=>{if(cb.IsChecked==true)selected.Add(id);else selected.Remove(id);draft["cars"]=selected.ToArray();};}
c.Children.Add(owner.Text("Private hosting skips public lobby registration. Public hosting registers when Start is pressed. Firewall and router changes are manual.",12,false));
// Clearing focus first fires the pending LostFocus check, so a number still being typed is
// accepted or reverted before the draft is sent.
owner.Bar(c).Children.Add(owner.Btn("Save profile",async()=>{Keyboard.ClearFocus();await owner.Act("hosting/save",draft,"Hosting profile saved",true);},true));
await Task.FromResult(0);}
}
}
