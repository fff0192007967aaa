using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

public partial class Garage : Window {
 private async Task ShowSettingsPage(string name, StackPanel body, StackPanel rail) {
  // Stops the drift-camera page's work before leaving it, so it does not run on behind another
  // section.
  if (stopCameraPage!=null)
   stopCameraPage();
  // Each call takes a new request number; an older load that finishes late sees a mismatch and
  // leaves the body alone, so only the latest section is shown.
  int request=++settingsRequest;
  settingsSection=name;
  if (rail!=null)
   foreach (Button marker in rail.Children)
    marker.Foreground=Brush(Convert.ToString(marker.Content)==name?"Accent":"Dim");
  body.Children.Clear();
  body.Children.Add(Text("Loading "+name+"...",15,true));
  StackPanel panel=new StackPanel();
  try {
   if (name=="Drift camera")
    await CameraPage(panel);
   else if (name=="Game settings")
    await GameSettings(panel);
   else if (name=="Tyre smoke")
    await SmokePage(panel);
   else
    await GarageSettings(panel);
   // The page is built off-screen and swapped in only if this is still the latest request, the
   // screen is still Settings and the same body is shown.
   if (request==settingsRequest&&current=="Settings"&&settingsBody==body) {
    body.Children.Clear();
    body.Children.Add(panel);
    status.Text=name+" ready";
   }
  } catch(Exception ex) {
   // A failed load that has since been superseded shows no error, so it cannot overwrite a newer
   // page.
   if (request!=settingsRequest||current!="Settings"||settingsBody!=body) return;
   body.Children.Clear();
   body.Children.Add(Text("Could not open "+name,18,true));
   body.Children.Add(Text(ex.Message,14,false));
   // Retry reuses the same section, body and rail, so it goes through the same stale-request
   // checks.
   body.Children.Add(Btn("Retry",()=>ShowSettingsPage(name,body,rail),false));
   status.Text=ex.Message;
  }
 }
 private sealed partial class Controller {
  public Dictionary<string,object> values;
  public TextBlock feedback;
  public bool dirty,busy,filling,active,firstSave;
  public double pending;
  public Dictionary<string,object> sent;
  public DateTime nextPoll,pendingSince;
  public CheckBox liveUpdates;
  public Action changed;
  public Button toggle;
  public Action paintToggle;
  public CheckBox invert;
  public Dictionary<int,RadioButton> behaviorButtons;
  public Dictionary<string,Slider> sliders;
  public List<List<object>> fields;
  public StackPanel driftResponse,directionResponse,basicResponse;
  public Action showResponse;
  public List<Dictionary<string,object>> library;
  public ComboBox preset;
  public Action<Dictionary<string,object>> fill;
  public Func<Task> save;
  public Func<Dictionary<string,object>,Dictionary<string,object>,bool> same;
  public DispatcherTimer timer;
  public TextBox title;
  public Garage garage;
  public StackPanel parent;
  public void Queue() {
   // Changes made while ApplyValues fills the controls, or while the page is inactive, do not mark
   // the camera dirty.
   if (filling||!active) return;
   dirty=true;
   feedback.Text=liveUpdates.IsChecked==true?"Updating camera…":"Changes ready · press Apply camera";
  }
  public void PaintToggle() {
   toggle.Content=B(values,"Enabled")?"Camera on":"Camera off";
   toggle.Style=B(values,"Enabled")?(Style)garage.Resources["Primary"]:(Style)garage.FindResource(typeof(Button));
  }
  public Task OnToggle() {
   values["Enabled"]=!B(values,"Enabled");
   paintToggle();
   changed();
   return Task.FromResult(0);
  }
  public void OnInvert(object sender,RoutedEventArgs e) {
   values["Invert"]=invert.IsChecked==true;
   changed();
  }
  public void AddSlider(Panel target,List<object> f) {
   string key=Convert.ToString(f[0]);
   sliders[key]=garage.Slide(target,Convert.ToString(f[1]),N(values,key,Convert.ToDouble(f[2])),Convert.ToDouble(f[3]),Convert.ToDouble(f[4]),Convert.ToDouble(f[5]),v=>{values[key]=v;changed();});
  }
  public void ShowResponse() {
   int behavior=(int)N(values,"Behavior",0);
   driftResponse.Visibility=behavior==0?Visibility.Visible:Visibility.Collapsed;
   // Behavior 2 or above shares the direction panel; negative values show no response panel.
   directionResponse.Visibility=behavior>=2?Visibility.Visible:Visibility.Collapsed;
   basicResponse.Visibility=behavior==1?Visibility.Visible:Visibility.Collapsed;
  }
  public void OnResponse(object sender,RoutedEventArgs e) {
   showResponse();
  }
  public bool Separate(List<object> f) {
   return !sliders.ContainsKey(Convert.ToString(f[0]));
  }
  public void ApplyValues(Dictionary<string,object> v) {
   // filling stays set until the finally, so slider and checkbox events raised here do not call
   // Queue.
   filling=true;
   try {
    foreach(KeyValuePair<string,Slider> item in sliders)
     item.Value.Value=N(v,item.Key,item.Value.Value);
    // Values are read back from the sliders after they are set, so stored values match what each
    // slider accepted.
    foreach(KeyValuePair<string,Slider> item in sliders)
     values[item.Key]=item.Value.Value;
    // Behavior indexes behaviorButtons directly; a value with no matching button throws.
    behaviorButtons[(int)N(v,"Behavior",0)].IsChecked=true;
    values["Behavior"]=(int)N(v,"Behavior",0);
    showResponse();
    // Invert and Enabled change only when the source holds a bool, so presets without them keep
    // the current state.
    if (Val(v,"Invert",null) is bool) {
     values["Invert"]=B(v,"Invert");
     invert.IsChecked=B(v,"Invert");
    }
    if (Val(v,"Enabled",null) is bool) {
     values["Enabled"]=B(v,"Enabled");
     paintToggle();
    }
   } finally { filling=false; }
  }
  public Task UsePreset() {
   fill(Obj(Val(Selected(preset).Data,"values",null)));
   changed();
   return Task.FromResult(0);
  }
  public Task ResetDefault() {
   // Throws if the library has no preset named "Drift".
   fill(Obj(Val(library.First(x=>S(x,"name","")=="Drift"),"values",null)));
   values["Invert"]=false;
   invert.IsChecked=false;
   changed();
   return Task.FromResult(0);
  }
  public bool Same(Dictionary<string,object> a,Dictionary<string,object> b) {
   return B(a,"Enabled")==B(b,"Enabled")&&B(a,"Invert")==B(b,"Invert")&&
    (int)N(a,"Behavior",0)==(int)N(b,"Behavior",0)&&
    fields.All(f=>Math.Abs(N(a,Convert.ToString(f[0]),0)-N(b,Convert.ToString(f[0]),0))<0.0005);
  }
 }
 private async Task GarageSettings(StackPanel parent) {
  int generation=this.generation;
  int request=settingsRequest;
  Dictionary<string,object> d=await Call("config",null);
  // A reload or a newer section request during the await makes this result stale; it is dropped
  // without touching the panel.
  if (current!="Settings"||generation!=this.generation||request!=settingsRequest) return;
  parent.Children.Clear();
  Dictionary<string,object> values=Obj(Val(d,"values",null));
  StackPanel appearance=Card(parent,"Appearance");
  ComboBox scheme=Select("UI colour scheme",ColourSchemes.Select(x=>new Choice(x[0],x[1],null)),colourScheme);
  Field(appearance,"Colour scheme",scheme,330);
  TextBlock feedback=Text("Changes apply immediately and are saved automatically.",12,false);
  appearance.Children.Add(feedback);
  string pending=null;
  bool saving=false;
  scheme.SelectionChanged+=async delegate {
   pending=Convert.ToString(Selected(scheme).Value);
   // The scheme is applied before saving, so a failed save still changes this session.
   ApplyColourScheme(pending);
   feedback.Text="Saving colour scheme…";
   if (saving) return;
   saving=true;
   try {
    // Saves are serialised: while one is in flight, later picks only overwrite pending, and the
    // loop then saves the last pick once. Three quick picks A, B, C save A, then C.
    while (pending!=null) {
     string item=pending;
     pending=null;
     try {
      await Call("config/save",D("ui_theme",item));
      // The success text shows only when no newer pick is waiting, so it never reports an older
      // scheme as the saved one.
      if (pending==null) feedback.Text="Colour scheme saved · applies throughout Garage";
     } catch(Exception ex) { feedback.Text="Applied for this session. Could not save: "+ex.Message; }
    }
   } finally { saving=false; }
  };
  StackPanel garage=Card(parent,"Garage preferences");
  WrapPanel paths=Bar(garage);
  TextBox exe=Input("EVO executable",S(values,"game_exe",""),false);
  Field(paths,"EVO executable",exe,520);
  TextBox ace=Input("EVO user folder",S(values,"ace_dir",""),false);
  Field(paths,"EVO user folder",ace,520);
  TextBox mods=Input("Mods folder",S(values,"client_mods_dir",""),false);
  Field(paths,"Mods folder",mods,520);
  Bar(garage).Children.Add(Btn("Save paths",async delegate {
   await Act("config/save",D("game_exe",exe.Text,"ace_dir",ace.Text,"client_mods_dir",mods.Text),"Garage paths saved",false);
  },true));
  Bar(garage).Children.Add(Btn("Open Garage data",delegate { OpenPath(S(d,"data","")); return Task.FromResult(0); },false));
 }
}
