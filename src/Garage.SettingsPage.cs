/*
 * Builds the settings page and loads one named section into it, alongside a controller that holds
 * the camera editor's shared state. SettingsPage creates a scrollable body, records it in
 * settingsBody and hands it to ShowSettingsPage. ShowSettingsPage picks a loader by section name
 * and shows the loaded panel only if no newer request, page or body has taken over in the
 * meantime. Controller keeps the edited values next to the controls that show them, and raises
 * filling while ApplyValues runs so that Queue ignores those changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

public partial class Garage : Window {
 async Task SettingsPage(int c) {
  // The "Garage" section gets its own title; every other section is titled by its name.
  PageTitle(settingsSection=="Garage"?"Appearance and app":settingsSection);
  StackPanel body=new StackPanel();
  // Stored so ShowSettingsPage can later tell whether this body is still the live one.
  settingsBody=body;
  ScrollViewer scroll=Pane(body);
  page.Children.Add(scroll);
  FitWorkspace(scroll);
  await ShowSettingsPage(settingsSection,body,null);
 }
 private async Task ShowSettingsPage(string name, StackPanel body, StackPanel rail) {
  if (stopCameraPage!=null)
   stopCameraPage();
  // Each call takes a new request number, so a slower load that finishes late sees a mismatch. For
  // example, call 3 starts, call 4 starts, then call 3 finishes: 3 != 4, so call 3's panel is
  // discarded.
  int request=++settingsRequest;
  settingsSection=name;
  if (rail!=null)
   foreach (Button marker in rail.Children)
    marker.Foreground=Brush(Convert.ToString(marker.Content)==name?"Accent":"Dim");
  // The loading text replaces the old content at once, while the real panel is built off-screen in
  // panel.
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
   // All three checks must hold, because the user may have opened another section, left Settings,
   // or rebuilt the page.
   if (request==settingsRequest&&current=="Settings"&&settingsBody==body) {
    body.Children.Clear();
    body.Children.Add(panel);
    status.Text=name+" ready";
   }
  } catch(Exception ex) {
   // A failure from a stale request is dropped without changing the page.
   if (request!=settingsRequest||current!="Settings"||settingsBody!=body) return;
   body.Children.Clear();
   body.Children.Add(Text("Could not open "+name,18,true));
   body.Children.Add(Text(ex.Message,14,false));
   // Retry reruns the load with the same section, body and rail.
   body.Children.Add(Btn("Retry",()=>ShowSettingsPage(name,body,rail),false));
   status.Text=ex.Message;
  }
 }
 private sealed partial class Controller {
  public Dictionary<string,object> values;
  public TextBlock feedback;
  /// <summary>
  /// filling is true only inside ApplyValues, and Queue records changes only while active is true.
  /// </summary>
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
   // Ignores changes caused by ApplyValues and changes made while inactive.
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
   // Behavior 0 shows the drift panel, 1 the basic panel, and 2 or above the direction panel; a
   // negative value hides all three.
   int behavior=(int)N(values,"Behavior",0);
   driftResponse.Visibility=behavior==0?Visibility.Visible:Visibility.Collapsed;
   directionResponse.Visibility=behavior>=2?Visibility.Visible:Visibility.Collapsed;
   basicResponse.Visibility=behavior==1?Visibility.Visible:Visibility.Collapsed;
  }
  public void OnResponse(object sender,RoutedEventArgs e) {
   showResponse();
  }
  public bool Separate(List<object> f) {
   // A field counts as separate when no slider was registered under its key.
   return !sliders.ContainsKey(Convert.ToString(f[0]));
  }
  public void ApplyValues(Dictionary<string,object> v) {
   filling=true;
   try {
    // The first loop pushes the new values into the sliders, and the second copies the sliders'
    // final values back, so values matches what each slider actually holds.
    foreach(KeyValuePair<string,Slider> item in sliders)
     item.Value.Value=N(v,item.Key,item.Value.Value);
    foreach(KeyValuePair<string,Slider> item in sliders)
     values[item.Key]=item.Value.Value;
    // The behavior number must be a key of behaviorButtons, or the indexer throws.
    behaviorButtons[(int)N(v,"Behavior",0)].IsChecked=true;
    values["Behavior"]=(int)N(v,"Behavior",0);
    showResponse();
    // Invert and Enabled are copied only when present as bools, so a preset that omits them leaves
    // them unchanged.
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
   // Needs a library entry named "Drift", or First throws; Invert is then forced off.
   fill(Obj(Val(library.First(x=>S(x,"name","")=="Drift"),"values",null)));
   values["Invert"]=false;
   invert.IsChecked=false;
   changed();
   return Task.FromResult(0);
  }
  public bool Same(Dictionary<string,object> a,Dictionary<string,object> b) {
   // Slider fields are compared by their first item, and values within 0.0005 count as equal. For
   // example, 0.3 and 0.3004 match, but 0.3 and 0.301 do not.
   return B(a,"Enabled")==B(b,"Enabled")&&B(a,"Invert")==B(b,"Invert")&&
    (int)N(a,"Behavior",0)==(int)N(b,"Behavior",0)&&
    fields.All(f=>Math.Abs(N(a,Convert.ToString(f[0]),0)-N(b,Convert.ToString(f[0]),0))<0.0005);
  }
 }
}
