/*
 * Builds the time attack challenges page from one "challenges" response. It adds a server/local
 * mode bar, then either account controls or local hub controls, then a publish form, category
 * buttons and a searchable event list beside a detail panel. After each awaited page-level call,
 * the method compares mine with generation and stops if they differ, so an older response never
 * draws over a newer page. Choosing an event stores its id in challengeId and loads its detail. In
 * cloud mode, that same load routine is also handed to Poll.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Forms = System.Windows.Forms;
using WM = System.Windows.Media;

public partial class Garage : Window
{
 string challengeCategory=""; // "official" or "community"
 async Task Challenges(int mine)
 {
  // If generation changed while this call was pending, the whole render is abandoned before
  // anything is added to page.
  var d=await Call("challenges",null);if(mine!=generation)return;
  var cloud=S(d,"mode","")=="cloud";var account=Obj(Val(d,"account",null));
  PageTitle("Time attack challenges",null);
  page.Children.Add(Text("Publish an event, share its link and compete on one leaderboard.",14,false));
  // The cloud flag picks exactly one of the two blocks below, and later decides whether publishing
  // needs a signed-in account.
  var mode=Bar(page);mode.Children.Add(Btn("Server events",Cloud,cloud));mode.Children.Add(Btn("Local / private hub",Local,!cloud));
  if(cloud){
    var a=Card(page,B(account,"signed_in")?"Signed in as "+S(account,"username",""):"Server events · sign in to participate");
    a.Children.Add(Text("Events and best times stay on the account server. Your PC does not host the leaderboard.",13,false));a.Children.Add(Text(S(account,"url",""),12,false));
    Bar(a).Children.Add(Btn(B(account,"signed_in")?"Manage account":"Sign in / create account",ManageAccountAsync,!B(account,"signed_in")));
    var url=Bar(a);var link=Input("Event link or ID","",false);Field(url,"Open event link or ID",link,500);url.Children.Add(Btn("Open event",()=>Open(null,null,link),true));
  }else{
    // In local mode the first button saves the name; with a private hub the same LocalProfile
    // handler is labelled "Disconnect".
    var sec=Section(page,B(d,"local")?"Local challenges · optional sharing":"Private hub · "+S(d,"hub",""));var c=(StackPanel)sec.Content;
    var hosting=Obj(Val(d,"hosting",null));var name=Input("Display name",S(d,"name",""),false);Field(c,"Display name",name,350);
    var bar=Bar(c);bar.Children.Add(Btn(B(d,"local")?"Save name":"Disconnect",()=>LocalProfile(name,d),false));
    if(B(d,"local")){
      var port=Input("Hub port",S(hosting,"port","8765"),false);Field(c,"Sharing port",port,240);
      // Start is awaited only when Value(hosting, port) returns true.
      bar.Children.Add(Btn(B(hosting,"running")?"Stop sharing":"Start sharing hub",async()=>{if(Value(hosting,port))await Start();},true));
      // The address and invite fields appear only while hosting reports "running", and are
      // read-only so they can be copied but not edited.
      if(B(hosting,"running")){
        var lan=Input("Share hub address",S(hosting,"lan_url",""),false);lan.IsReadOnly=true;Field(c,"Friends use this address",lan,520);
        var invite=Input("Hub invite code",S(hosting,"invite",""),false);invite.IsReadOnly=true;Field(c,"Invite code",invite,520);
      }
      var url=Input("Remote hub address","",false);var code=new PasswordBox();Field(c,"Connect to another hub",url,450);Field(c,"Invite code",code,350);
      Bar(c).Children.Add(Btn("Connect",async()=>{if(Value(url,code))await Use();},true));
    }
    c.Children.Add(Text("Local sharing requires Garage to stay open. Server events run on the remote account server instead.",12,false));
  }
  if(S(d,"error_detail","")!="")page.Children.Add(Text(S(d,"error_detail",""),14,false));
  var pub=Section(page,"+ Publish a time attack event");var form=(StackPanel)pub.Content;
  var fields=Bar(form);form.Children.Add(Text("Choose the exact car, layout and conditions. Published rules stay fixed for all competitors.",13,false));
  // The publication id is generated once per render, so repeated Publish clicks from this page all
  // send the same id.
  var publicationId=Guid.NewGuid().ToString("N");var title=Input("Event title","",false);Field(fields,"Title",title,340);
  var cars=Select("Challenge car",Rows(d,"cars").Select(row=>new Choice(Val(row,"index",null),S(row,"label",""),row)),null);Field(fields,"Car / mechanical preset",cars,340);
  var tracks=Select("Challenge track",Rows(d,"tracks").Select(row=>new Choice(Val(row,"index",null),S(row,"label",""),row)),null);Field(fields,"Track / layout",tracks,340);
  // The official section is offered only when the response sets can_official; otherwise community
  // is the single choice.
  var category=Strings("Challenge section",B(d,"can_official")?new object[]{"community","official"}:new object[]{"community"},null);Field(fields,"Section",category,240);
  var weather=Strings("Challenge weather",Arr(d,"weather"),null);Field(fields,"Weather",weather,240);
  var grip=Strings("Challenge grip",new object[]{"OPTIMUM","FAST","GREEN"},null);Field(fields,"Grip",grip,240);
  var hour=Input("Challenge start hour","13",false);Field(fields,"Start hour",hour,240);
  var duration=Input("Challenge session minutes","30",false);Field(fields,"Session minutes",duration,240);
  var ends=Input("Closing date","",false);Field(fields,"Closes · optional local yyyy-MM-dd HH:mm",ends,330);
  var rules=Input("Event rules","",true);Field(form,"Rules / setup restrictions",rules,680);
  var publish=Btn("Publish event",async()=>{
    // Integer is given the ranges 1–23 for the start hour and 5–120 for minutes. After the create
    // call, Navigate(current) rebuilds the page so the new event can appear in the list.
    await Call("challenges/create",D("publication_id",publicationId,"title",title.Text,"track_index",Selected(tracks).Value,"car_index",Selected(cars).Value,"category",Convert.ToString(category.SelectedItem),"weather",Convert.ToString(weather.SelectedItem),"grip",Convert.ToString(grip.SelectedItem),"hour",Integer(hour,"Start hour",1,23),"duration_minutes",Integer(duration,"Session minutes",5,120),"ends_at",ends.Text,"rules",rules.Text));await Navigate(current);},true);
  // In local mode the button is always enabled; in cloud mode it requires account.signed_in.
  publish.IsEnabled=!cloud||B(account,"signed_in");Bar(form).Children.Add(publish);
  if(!publish.IsEnabled)form.Children.Add(Text("Sign in to publish to the server.",12,false));
  var boards=Bar(page);boards.Children.Add(Btn("Official",Official,challengeCategory=="official"));boards.Children.Add(Btn("Community",Community,challengeCategory=="community"));boards.Children.Add(Btn("Refresh events",async()=>{await Navigate(current);},false));
  page.Children.Add(Text("Official events are curated by Garage operators. Community events are published by players. These are independent competitions.",12,false));
  var left=new StackPanel();var detail=new StackPanel();detail.Children.Add(Text("Select an event to see its rules and best times.",13,false));
  page.Children.Add(Split(left,detail,350));var search=Input("Search events","",false);left.Children.Add(search);var list=new ListBox{MinHeight=180,MaxHeight=520};left.Children.Add(list);
  // Each Choice starts with title plus car label as its text. draw later replaces that text in
  // place.
  var entries=Rows(d,"challenges").Where(x=>challengeCategory==""||S(x,"category","")==challengeCategory).Select(x=>new Choice(S(x,"id",""),S(x,"title","")+"\n"+S(x,"car_label",""),x)).ToList();
  if(cloud&&challengeId!=""&&!entries.Any(x=>S(x.Data,"id","")==challengeId)){try{var open=await Call("challenges/detail",D("id",challengeId));if(mine!=generation)return;var one=Obj(Val(open,"challenge",null));entries.Insert(0,new Choice(S(one,"id",""),S(one,"title","")+"\n"+S(one,"car_label",""),one));}catch(Exception ex){status.Text=ex.Message;}}
  // The search matches against e.Text. After the first draw that text is the rebuilt multi-line
  // summary, so typing "local" or "closes" also filters on those status lines.
  Action draw=()=> {list.Items.Clear();var q=(search.Text??"").Trim().ToLowerInvariant();
    // A missing score falls back to the literal "score" before N and E are applied. Extension
    // lines appear only when extension_status is non-empty.
    foreach(var e in entries){if(e.Text.ToLowerInvariant().Contains(q)){var link=S(e.Data,"link","");e.Text=E(S(e.Data,"title",""))+"\n"+E(N(S(e.Data,"score","score")))+" · "+(link==""?"Local":"Link");if(link!="")e.Text+=" · "+link;e.Text+="\n"+(S(e.Data,"submission","")==""?"No submission":"Your best: "+S(e.Data,"submission",""));e.Text+="\n"+(S(e.Data,"ends","")==""?"No closing date":"Closes: "+S(e.Data,"ends",""));if(S(e.Data,"extension_status","")!=""){var l=S(e.Data,"extension_leader","");var b=S(e.Data,"extension_user_best","");e.Text+="\nExtension "+S(e.Data,"extension_number","")+": "+(l==""?"No score yet":"Leader "+l+(b==""?"":" · You "+b));}e.Text+="\n"+(S(e.Data,"active","")=="1"?"Open for submissions":"No longer accepting submissions");if(B(e.Data,"certified"))e.Text+="\nCertified precompiled event";if(S(e.Data,"replacement_id","")!="")e.Text+="\nReplaced by "+S(e.Data,"replacement_title","newer event");if(S(e.Data,"state_error","")!="")e.Text+="\nEvent file issue: "+S(e.Data,"state_error","");e.Text+="\n"+S(e.Data,"weather","")+" · "+S(e.Data,"grip","")+" grip";list.Items.Add(e);}}};
  search.TextChanged+=(s,z)=>draw();
  draw();if(entries.Count==0)left.Children.Add(Text("No "+challengeCategory+" events yet. Publish one above.",12,false));
  // Each selection increments detailGeneration. load captures the value and discards its response
  // if the counter moved, so a slow reply for an earlier event is dropped.
  var detailGeneration=0;Action refreshBoard=null;TextBlock syncMessage=null;
  // With no selected Choice the routine returns without touching the detail panel.
  Func<Task> load=async()=>{var source=list.SelectedItem as Choice;if(source==null)return;var g=detailGeneration;
    var r=await Call("challenges/detail",D("id",S(source.Data,"id","")));if(g!=detailGeneration)return;
    var challenge=Obj(Val(r,"challenge",null));detail.Children.Clear();
    detail.Children.Add(Text(S(challenge,"title",""),18,false));detail.Children.Add(Text(S(challenge,"car_label","")+" · "+S(challenge,"weather","")+" · "+S(challenge,"grip","")+" grip",13,false));
    if(S(challenge,"rules","")!="")detail.Children.Add(Text(S(challenge,"rules",""),13,false));
    if(B(r,"owned"))detail.Children.Add(Text("This is your published event. Competition rules and certified car/track/conditions are locked; only description and closing date can change.",12,false));
    // Submitting needs the detail to report ready and the event not to be owned by the current
    // user.
    var submit=Bar(detail);var run=Btn("Submit a run · open launcher",()=>Owned("challenges/submit",r),true);run.IsEnabled=B(r,"ready")&&!B(r,"owned");submit.Children.Add(run);
    if(S(r,"message","")!="")detail.Children.Add(Text(S(r,"message",""),12,false));
    detail.Children.Add(Text(cloud?"Server leaderboard":"Local record",12,false));var board=new StackPanel();detail.Children.Add(board);
    // Each score line shows position, username, score, then a check mark when verified is "1" and
    // "unverified" otherwise.
    refreshBoard=()=>{board.Children.Clear();var scores=Rows(r,"scores");if(!scores.Any())board.Children.Add(Text("No scores yet.",13,false));foreach(var s in scores)board.Children.Add(Text(S(s,"position","")+"  "+E(S(s,"username",""))+"  "+S(s,"score","")+" "+(S(s,"verified","")=="1"?"✓":"unverified"),13,false));};
    refreshBoard();syncMessage=Text("",12,false);detail.Children.Add(syncMessage);};
  // The panel is cleared to a loading message before load runs. If a later selection happened
  // meanwhile, the catch does not add this error. The inner exception's message is preferred when
  // there is one.
  list.SelectionChanged+=async(s,z)=>{var source=list.SelectedItem as Choice;if(source!=null)challengeId=S(source.Data,"id","");detailGeneration++;var g=detailGeneration;detail.Children.Clear();detail.Children.Add(Text("Loading event…",13,false));
    try{await load();}catch(Exception x){if(g==detailGeneration)detail.Children.Add(Text(x.InnerException==null?x.Message:x.InnerException.Message,13,false));}};
  // The remembered event is chosen if present, otherwise the first entry. Assigning SelectedItem
  // raises SelectionChanged, which triggers the first load.
  list.SelectedItem=entries.FirstOrDefault(x=>S(x.Data,"id","")==challengeId)??entries.FirstOrDefault();
  // Polled reloads do not increment detailGeneration, so a poll result still lands unless the
  // selection changed during the call.
  if(cloud)Poll(async()=>{if(list.SelectedItem!=null)await load();},30);
 }
}
