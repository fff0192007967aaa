/*
 * Builds the drift camera settings page. It fetches camera state once, draws a card with an on/off
 * toggle, behavior radio buttons, sliders and preset controls, and keeps a local values dictionary
 * matched to what EVO reports. Edits set dirty. A DispatcherTimer then either sends them, when
 * Live updates is checked, or polls the camera endpoint and repaints the controls when the
 * reported values differ. Saving and preset actions rebuild the page by calling CameraPage again,
 * and each rebuild first stops the previous page's timer through stopCameraPage.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Shapes; using System.Windows.Threading; using System.Web.Script.Serialization; using System.Drawing;
public partial class Garage : Window {
async Task CameraPage(StackPanel parent){
 // Snapshot the page, request and settings counters before awaiting; the check below compares them so a
 // slower earlier load cannot rebuild a page that a newer navigation or settings request has
 // replaced.
 int generation=this.generation,request=++cameraPageRequest,settingsGeneration=settingsRequest;
 // Stops the previous page's timer before its controls are cleared, so it cannot keep ticking
 // against them.
 if(stopCameraPage!=null)stopCameraPage();
 var data=await Call("camera",null);
 if(current!="Settings"||generation!=this.generation||request!=cameraPageRequest||settingsGeneration!=settingsRequest)return;
 parent.Children.Clear();
 var panel=Card(parent,"Drift camera");
 // When the camera is not reported installed, only a notice is shown, and no timer or preset card
 // is created.
 if(!B(data,"installed")){panel.Children.Add(Text("Install DriftCamera to adjust its settings.",14));return;}
 panel.Children.Add(Text("Adjust chase views live, or turn off live updates and press Apply camera. The status confirms when EVO receives your settings.",12));
 var preview=new StackPanel();panel.Children.Add(preview);
 // values holds the editable state. sent starts as a copy and later records the last dictionary
 // handed to save, so a failed send can restore it.
 Dictionary<string,object> values=Obj(Val(data,"values")),sent=new Dictionary<string,object>(values);
 Dictionary<int,RadioButton> behaviorButtons=new Dictionary<int,RadioButton>();
 TextBlock feedback=Text("Connecting to camera…",12);panel.Children.Add(feedback);
 // dirty marks unsent edits, busy marks a save in flight, filling mutes control handlers while
 // code writes to the controls, and active turns false once the page is stopped.
 bool dirty=false,busy=false,filling=false,active=true,firstSave=true;
 // A pending value of -1 means no revision is awaited. A nextPoll of MinValue lets the first idle
 // tick poll at once.
 double pending=N(data,"revision");DateTime nextPoll=DateTime.MinValue,pendingSince=DateTime.UtcNow;
 var liveUpdates=Check("Live updates",true);panel.Children.Add(liveUpdates);
 // Every user edit ends here. It drops any awaited revision and copies the selected behavior index
 // into values, so the timer sees fresh state.
 Action changed=delegate{if(filling)return;dirty=true;pending=-1;values["Behavior"]=Choose(behaviorButtons);feedback.Text="Changed: "+Diff();nextPoll=DateTime.MinValue;};
 // toggle starts as null because paintToggle closes over it before the button is assigned on the
 // next line.
 Button toggle=null;Action paintToggle=delegate{toggle.Content=B(values,"Enabled")?"Camera on":"Camera off";};
 toggle=Btn(B(values,"Enabled")?"Camera on":"Camera off",delegate{values["Enabled"]=!B(values,"Enabled");paintToggle();changed();return Task.FromResult(0);},B(values,"Enabled"));panel.Children.Add(toggle);
 var invert=Check("Invert orbit direction",B(values,"Invert"));invert.Click+=delegate{values["Invert"]=invert.IsChecked==true;changed();};
 panel.Children.Add(Text("Camera behavior",17,true));panel.Children.Add(Text("Choose how the camera follows the car. Presets also set the slider values.",13));
 var modeRow=Bar(panel);
 string[] names={"Drift angle","Sideways velocity","Chassis direction","Travel direction"};
 // mode copies m so that each Checked handler captures its own index rather than the final loop
 // value.
 for(int m=0;m<names.Length;m++){int mode=m;var r=new RadioButton{Content=names[m],GroupName="CameraBehavior",Style=(Style)Resources["DriveTab"],IsChecked=m==(int)N(values,"Behavior")};
  AutomationProperties.SetName(r,names[m]);
  behaviorButtons[m]=r;modeRow.Children.Add(r);
  r.Checked+=delegate{values["Behavior"]=mode;changed();paintToggle();};}
 var sliders=new Dictionary<string,Slider>();
 var fields=Arr(data,"fields").Select(f=>((IEnumerable)f).Cast<object>().ToList()).ToList();
 Action<Panel,List<object>> add=delegate(Panel where,List<object> f){
  // Field rows have 5 or 6 entries. Key, kind and label sit at 0, 1 and 2. In 5-entry rows, tick,
  // min and max sit at 2, 3 and 4; otherwise they sit at 3, 4 and 5.
  string key=Convert.ToString(f[0]);double lo=Convert.ToDouble(f[f.Count==5?3:4]),hi=Convert.ToDouble(f[f.Count==5?4:5]);
  // Tooltip decimals are 2 for "Fraction" fields; otherwise they are 3 minus floor(log10(tick)),
  // clamped to 0–3. A tick of 0.05 gives 3, a tick of 10 gives 2 and a tick of 1000 gives 0.
  var slider=new Slider{Minimum=lo,Maximum=hi,Value=N(values,key),TickFrequency=Convert.ToDouble(f[f.Count==5?2:3]),IsSnapToTickEnabled=true,Style=(Style)Resources["RealSlider"],AutoToolTipPlacement=System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft,
   AutoToolTipPrecision=Convert.ToString(f[1])=="Fraction"?2:Math.Min(3,Math.Max(0,3-(int)Math.Floor(Math.Log10(Convert.ToDouble(f[f.Count==5?2:3])))))};
  where.Children.Add(FieldIn(where,f[2]+(key=="DistanceMultiplier"?"\nFinal distance equals Distance multiplier × Distance. Range: 0.5–6":Convert.ToString(f[1])=="Height"||Convert.ToString(f[1])=="Distance"?"\nRange: "+((Func<double,string>)(v=>v.ToString("0.###")))(lo)+"–"+((Func<double,string>)(v=>v.ToString("0.###")))(hi)+" m":""),slider,180));
  // Code writes to Value during refills while filling is set, so those writes do not mark the page
  // dirty.
  slider.ValueChanged+=delegate{if(!filling){values[key]=slider.Value;changed();}};
  sliders[key]=slider;
 };
 // First throws if the camera response lacks any of these field keys.
 foreach(var key in new[]{"Height","Distance","TargetHeight","MaxAngle","Gain"})add(panel,fields.First(f=>Convert.ToString(f[0])==key));
 var driftResponse=new StackPanel();panel.Children.Add(driftResponse);
 add(driftResponse,fields.First(f=>Convert.ToString(f[0])=="ResponseSeconds"));
 add(driftResponse,fields.First(f=>Convert.ToString(f[0])=="TransitionSeconds"));
 var directionResponse=new StackPanel();panel.Children.Add(directionResponse);
 add(directionResponse,fields.First(f=>Convert.ToString(f[0])=="DirectionSeconds"));
 var basicResponse=new StackPanel();panel.Children.Add(basicResponse);
 add(basicResponse,fields.First(f=>Convert.ToString(f[0])=="VelocityLag"));
 Action showResponse=null;
 // Behavior 0 shows the drift smoothing sliders, 2 or 3 show DirectionSeconds, and any other index
 // shows VelocityLag.
 showResponse=delegate{var current=Choose(behaviorButtons);bool drift=current==0,direction=current==2||current==3;driftResponse.Visibility=drift?Visibility.Visible:Visibility.Collapsed;directionResponse.Visibility=direction?Visibility.Visible:Visibility.Collapsed;basicResponse.Visibility=!drift&&!direction?Visibility.Visible:Visibility.Collapsed;};
 foreach(var r in behaviorButtons.Values)r.Checked+=delegate{showResponse();};
 showResponse();
 panel.Children.Add(Text("Lower smoothing values respond faster. Transition smoothing keeps the same response through centre.",12));
 var advanced=Section(panel,"Advanced tuning");var advancedBody=(StackPanel)advanced.Content;advancedBody.Children.Add(invert);
 // MaxAngle and Gain are already in sliders, so this adds only LogW, ShowW or PeakW when the
 // server lists them.
 foreach(var f in fields.Where(f=>new[]{"MaxAngle","Gain","LogW","ShowW","PeakW"}.Contains(Convert.ToString(f[0]))&&!sliders.ContainsKey(Convert.ToString(f[0]))))add(advancedBody,f);
 var library=Rows(data,"presets");
 var preset=Select("Camera preset",library.Select(x=>new Choice(S(x,"name"),S(x,"name")+(B(x,"builtin")?"":" (custom)"),x)));
 Field(preview,"Camera preset",preset,440);
 // Copies preset keys except Label, Source and Height. All four stretch positions take
 // RealDriverStretch if present, else Height. Controls are updated under filling, and dirty is set
 // afterwards so the preview counts as unsent.
 Action<Dictionary<string,object>> fill=delegate(Dictionary<string,object> p){filling=true;foreach(var item in p.Where(x=>!(x.Key=="Label"||x.Key=="Source"||x.Key=="Height")))values[item.Key]=item.Value;if(p.ContainsKey("Height"))foreach(var pos in new[]{"RealDriverStretch","RealPassengerStretch","RealRearStretch","RealInteriorStretch"})if(p.ContainsKey("RealDriverStretch"))values[pos]=p["RealDriverStretch"];else values[pos]=p["Height"];values["Behavior"]=N(p,"Behavior");foreach(var pair in behaviorButtons)pair.Value.IsChecked=(int)N(values,"Behavior")==pair.Key;showResponse();foreach(var pair in sliders)pair.Value.Value=N(values,pair.Key);invert.IsChecked=B(values,"Invert");paintToggle();feedback.Text="Previewing ©"+S(p,"name");filling=false;dirty=true;};
 // Load preset and Defaults do nothing while Live updates is checked.
 var row=Bar(preview);row.Children.Add(Btn("Load preset",delegate{var value=preset.Value;if(liveUpdates.IsChecked==true)return Task.FromResult(0);fill((Dictionary<string,object>)value);return Task.FromResult(0);},false));
 row.Children.Add(Btn("Defaults",delegate{if(liveUpdates.IsChecked==true)return Task.FromResult(0);fill(Obj(Val(Obj(Val(data,"defaults")),"values")));return Task.FromResult(0);},false));
 // save starts as null so the Apply handler can call it once it is assigned below.
 Func<Task> save=null;var apply=Btn("Apply camera",delegate{return save();},true);row.Children.Insert(0,apply);
 // Two dictionaries count as equal when their Clean'd forms serialize to identical JSON text.
 Func<Dictionary<string,object>,Dictionary<string,object>,bool> same=(a,b)=>JSON.Serialize(Clean(a))==JSON.Serialize(Clean(b));
 var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(150)};
 save=delegate{var behavior=Choose(behaviorButtons);values["Behavior"]=behavior;
  // before is kept so that a failed send can put sent back.
  dirty=false;busy=true;var before=new Dictionary<string,object>(sent);sent=new Dictionary<string,object>(values);
  // Pushes polling two seconds ahead so a poll does not read state from before the save lands.
  nextPoll=DateTime.UtcNow.AddSeconds(2);pendingSince=DateTime.UtcNow;pending=-1;
  feedback.Text="Sending camera settings…";
  // ContinueWith runs off the UI thread, so Dispatcher.Invoke brings the result back. On failure
  // dirty is set again, so live mode retries on a later tick.
  return Call("camera/save",D(new object[]{"values",Clean(values)}),true).ContinueWith(t=>Dispatcher.Invoke(async delegate{busy=false;if(t.Exception!=null){dirty=true;sent=before;feedback.Text="Could not send settings: "+t.Exception.InnerException.Message;return;}
   if(liveUpdates.IsChecked==true)feedback.Text="Sending live settings…";
   else{var received=Obj(Val(t.Result,"received"));bool leadIn=B(received,"leadIn");feedback.Text=leadIn?"Sent · waiting for EVO to start the ~3 second switch":"Sent — waiting for EVO to acknowledge";
   // Outside live mode, a successful save rebuilds the whole page. The rebuild also stops this
   // timer.
   await CameraPage(parent);}}));};
 timer.Tick+=async delegate{
  if(!active){timer.Stop();return;}
  // In live mode, pending edits are sent from the timer, and that tick skips polling.
  if(dirty&&!busy&&liveUpdates.IsChecked==true){await save();return;}
  if(busy||dirty||DateTime.UtcNow<nextPoll)return;
  // When idle, the camera endpoint is polled at most every 1.5 seconds.
  nextPoll=DateTime.UtcNow.AddSeconds(1.5);var w=await Call("camera",null,true);
  // A response is used only if the page is still active and the response is the same object as
  // camPanel.
  if(!active||!ReferenceEquals(w,camPanel))return;
  var received=Obj(Val(w,"values"));
  bool leadIn=B(received,"leadIn");
  // The moment leadIn drops from true to false is recorded in liveOpenTap.
  if(lastLeadIn&&!leadIn)liveOpenTap=DateTime.UtcNow;
  lastLeadIn=leadIn;
  log.Text=S(w,"log");
  Dictionary<string,object> waitingValues=Obj(Val(w,"waitingValues"));
  int waitingApplied=(int)N(w,"waitingApplied");
  int waitingRejected=(int)N(w,"waitingRejected");
  long ackSequence=(long)N(received,"cameraSequence");
  bool live=liveUpdates.IsChecked==true;
  long changedValues=0;
  // Waiting values are merged when not live, or when the acknowledged sequence is newer than the
  // last one seen. Each waiting value that differs overwrites both values and received.
  if(!live||ackSequence>latestCameraSequence){
   foreach(var item in values.ToList()){
    object armed;
    if(waitingValues.TryGetValue(item.Key,out armed)&&!same(new Dictionary<string,object>{{item.Key,armed}},new Dictionary<string,object>{{item.Key,received[item.Key]}})){values[item.Key]=armed;received[item.Key]=armed;changedValues++;}
   }
   // After a merge, mismatches are tolerated for two seconds. Inside that window, an unmerged
   // mismatch returns early without repainting.
   if(changedValues>0)ignoreSelectionUntil=DateTime.UtcNow.AddSeconds(2);
   else if(ignoreSelectionUntil>DateTime.UtcNow&&!same(received,values))return;
   if(ackSequence>latestCameraSequence)latestCameraSequence=ackSequence;
  }
  // On a mismatch, the reported values replace both values and sent. The controls are repainted
  // under filling, and the finally block clears filling even if a setter throws.
  if(!same(received,values)){sent=received;values=new Dictionary<string,object>(received);filling=true;try{
   foreach(var pair in behaviorButtons)pair.Value.IsChecked=(int)N(received,"Behavior")==pair.Key;
   foreach(var pair in sliders)pair.Value.Value=N(received,pair.Key);
   invert.IsChecked=B(received,"Invert");paintToggle();
   // For example, 2 applied, 1 rejected, leadIn on and live on gives "EVO applied 2 changed
   // settings; 1 limit adjusted · waiting to open · live updates on".
   feedback.Text=waitingApplied>0?"EVO applied "+waitingApplied+" changed setting"+(waitingApplied==1?"":"s")+(waitingRejected>0?"; "+waitingRejected+" limit"+(waitingRejected==1?"":"s")+" adjusted":"")+(leadIn?" · waiting to open":"") + (live?" · live updates on":""):(leadIn?"Waiting to open":"Matches EVO")+(live?" · live updates on":"");}finally{filling=false;}}
  else feedback.Text=live&&dirty?"Sending live settings…":live?"Live updates on":dirty?"Changes ready · press Apply camera":leadIn?"Waiting to open":"Matches EVO";
  // Setting pendingSince to MaxValue keeps the 8-second fallback below from firing. A higher
  // sequence than at page load adds a restart hint.
  if(!leadIn&&activeUnseen()){pendingSince=DateTime.MaxValue;feedback.Text="Camera active"+(N(w,"sequence")>N(data,"sequence")?" · restart EVO for a new installer version":"");}
  else if(pending>=0&&N(w,"revision")>=pending&&N(w,"revision")>=N(data,"revision")){dirty=false;feedback.Text=N(w,"sequence")>N(data,"sequence")?"EVO installed a new camera version · restart EVO":liveUpdates.IsChecked==true?"Live updates on":"EVO has these settings";pending=-1;}
  else if(pending>=0&&DateTime.UtcNow-pendingSince>TimeSpan.FromSeconds(8)){dirty=false;feedback.Text="Settings applied"+(N(w,"sequence")>N(data,"sequence")?" · restart EVO for a new installer version":"");pending=-1;}
  // The timer ticks every 150 ms while a revision is awaited or edits are unsent, and every 400 ms
  // otherwise.
  timer.Interval=TimeSpan.FromMilliseconds(pending>=0||dirty?150:400);
 };
 // stopCameraPage is also added to cleanups, and the timer starts only after every control exists.
 stopCameraPage=delegate{active=false;timer.Stop();};cleanups.Add(stopCameraPage);timer.Start();
 var savedCard=Card(parent,"Your camera presets");
 var title=Input("Custom preset name","");
 Field(savedCard,"Preset name (up to 32 characters)",title,440);
 var presetRow=Bar(savedCard);
 presetRow.Children.Add(Btn("Save / replace preset",async delegate{values["Behavior"]=Choose(behaviorButtons);foreach(var p in sliders)values[p.Key]=p.Value.Value;
   // Rounds DistanceMultiplier to four significant digits: 2.34567 becomes 2.346 and 0.56789
   // becomes 0.5679. Every stretch position is then set to Height.
   var scale=Math.Pow(10,3-Math.Floor(Math.Log10(N(values,"DistanceMultiplier"))));values["DistanceMultiplier"]=Math.Round(N(values,"DistanceMultiplier")*scale)/scale;foreach(var position in new[]{"RealDriverStretch","RealPassengerStretch","RealRearStretch","RealInteriorStretch"})values[position]=N(values,"Height");
   values["Invert"]=invert.IsChecked==true;values["Label"]=title.Text;await Call("camera/preset",Clean(values),true);await CameraPage(parent);},true));
 presetRow.Children.Add(Btn("Refresh presets",delegate{return CameraPage(parent);},false));
 // Built-in presets are refused with a warning, and deletion waits for confirmation before the
 // page is rebuilt.
 presetRow.Children.Add(Btn("Delete selected custom preset",async delegate{var item=(Dictionary<string,object>)preset.Value;if(B(item,"builtin")){Warn("Pick a custom preset");return;}if(!await Ask("Delete "+Quote(S(item,"name"))+"?"))return;await Call("camera/preset/delete",D(new object[]{"id",S(item,"id")}),true);await CameraPage(parent);},false));
 // The log box shows the log text from the initial fetch.
 var card=Section(parent,"Camera log");((StackPanel)card.Content).Children.Add(Input("Camera log",S(data,"log"),true));
}
}
