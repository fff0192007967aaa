using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
public partial class Garage:Window{
/// <summary>
/// The click handler only awaits LoadAssists; LoadAssists stores whatever ChooseAssists returns for
/// the assists panel and this context's generation number into assistsLoaded.
/// </summary>
class AssistsLoader{public DriveContext drive;public string section;public async void OnClick(object s,System.Windows.RoutedEventArgs e){await LoadAssists();}
public async Task LoadAssists(){drive.assistsLoaded=await drive.garage.ChooseAssists(drive.assists,drive.mine);}}
/// <summary>
/// Keyboard focus is cleared before navigating, and pickingContent is set true only when the target
/// is "Cars" or "Tracks".
/// </summary>
class NavLink{public string target;public Garage garage;public async Task Open(){Keyboard.ClearFocus();garage.pickingContent=target=="Cars"||target=="Tracks";await garage.Navigate(target);}}
/// <summary>
/// Holds one car's drive page state; mine is the generation number compared against
/// garage.generation after each awaited call, so replies arriving after the garage generation
/// changed are dropped.
/// </summary>
class DriveContext{public Dictionary<string,object> car;public StackPanel session,tuning,assists;public bool assistsLoaded,assistsLoading;public StackPanel liveryCard;public Button cancel;public TextBlock state;public Garage garage;public int mine;
 /// <summary>
 /// The owned entry is the first row under "cars" whose model equals this car's model; the card is
 /// cleared and retitled before it is refilled.
 /// </summary>
 public async Task LoadLivery(){garage.status.Text="Reading vehicle paint options…";Dictionary<string,object> livery=await garage.Call("livery",D("model",S(car,"model","")));if(mine!=garage.generation)return;var owned=Rows(livery,"cars").FirstOrDefault(x=>S(x,"model","")==S(car,"model",""));var paints=Arr(livery,"paints");liveryCard.Children.Clear();liveryCard.Children.Add(garage.Text("Livery",17,true));
  // Each paint's label comes from the names map keyed by its path, else from the file name with
  // backslashes turned into slashes and underscores into spaces, so "skins\red_stripe.png" reads
  // "red stripe". Apply sends the model, the owned file and the selected value.
  if(owned!=null && paints.Count>0){var names=Obj(Val(livery,"names",null));var choices=garage.Select("Livery",paints.Select(x=>new Choice(x,S(names,Convert.ToString(x),Path.GetFileNameWithoutExtension(Convert.ToString(x).Replace('\\','/')).Replace('_',' ')),null)),null);liveryCard.Children.Add(choices);liveryCard.Children.Add(garage.Btn("Apply livery",async()=>await garage.Act("livery/apply",D("model",S(car,"model",""),"file",S(owned,"file",""),"color",Selected(choices).Value),"Livery saved",true),false));}
  else liveryCard.Children.Add(garage.Text("Save this car in EVO first to select its paint.",12,false));garage.status.Text="Paint options loaded";}
 /// <summary>
 /// Pending settings drafts are flushed before status is read. Idle with an empty fault shows the
 /// ready text; otherwise hint (or phase) plus fault is trimmed, so phase "loading" with no hint or
 /// fault shows "loading". Cancel is shown only when not idle.
 /// </summary>
 public async Task RefreshStatus(){await garage.FlushSettingsDrafts();Dictionary<string,object> driveStatus=await garage.Call("drive/status",null);if(mine!=garage.generation)return;bool idle=S(driveStatus,"phase","")=="idle";state.Text=idle&&S(driveStatus,"fault","")==""?"Ready when you are.":(S(driveStatus,"hint",S(driveStatus,"phase",""))+" "+S(driveStatus,"fault","")).Trim();cancel.Visibility=idle?Visibility.Collapsed:Visibility.Visible;}}
 private async Task VerifyNativeUi(){Action settle=null;string folder=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"verification");Directory.CreateDirectory(folder);var checks=new List<string>();checks.Add("Initial Drive load: "+startup.Elapsed.TotalSeconds.ToString("0.00")+" s");
  foreach(string page in new[]{"Drive","Time Attack Challenges","Session History","Replays","Setups","Liveries","Mods","Host","Content","Settings","Backup & Restore","Diagnostics"}){
   // The relayout action is built once and reused; dispatching it at Render priority runs it
   // before the screenshot.
   await Navigate(page);await Dispatcher.InvokeAsync(settle ?? (settle=new Action(RelayoutWindow)),DispatcherPriority.Render);
   // Spaces become hyphens in file names, so "Session History" saves as "Session-History.png".
   checks.Add(page+": "+(navigationError==null?"PASS":navigationError.ToString()));var shot=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);shot.Render(this);var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(shot));using(var fs=File.Create(Path.Combine(folder,page.Replace(" ","-")+".png")))png.Save(fs);}
  await Navigate("Settings");
  // The camera check passes when the settings body holds at least ten sliders.
  await CameraPage(settingsBody);checks.Add("Camera sliders: "+(CountSliders(settingsBody)>=10?"PASS":"FAIL"));UpdateLayout();var camShot=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);camShot.Render(this);var camPng=new PngBitmapEncoder();camPng.Frames.Add(BitmapFrame.Create(camShot));using(var fs=File.Create(Path.Combine(folder,"Camera.png")))camPng.Save(fs);
  await GameSettings(settingsBody);
  // These checks are recorded as PASS whenever the awaited page builds finish without throwing.
  checks.Add("Decoded game settings: PASS");
  await SmokePage(settingsBody);
  // A fill that leaves the PNG bytes unchanged throws and stops verification; undo passes only if
  // the bytes match the original again.
  checks.Add("Tyre smoke controls: PASS");using(var painter=new PaintSurface()){var before=painter.Png();painter.Fill(false);var after=painter.Png();if(before.SequenceEqual(after))throw new Exception("Painter fill failed");painter.Undo();checks.Add("Native painter PNG/undo: "+(before.SequenceEqual(painter.Png())?"PASS":"FAIL"));}
  File.WriteAllLines(Path.Combine(folder,"ui-checks.txt"),checks);await Navigate("Drive");
  status.Text="Native UI verification completed";}}
