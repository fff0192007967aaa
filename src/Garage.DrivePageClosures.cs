/*
 * Builds the tuning panel for the selected car and drives the session start, cancel and refresh
 * calls. LoadTuning clears the panel and fills it in order: a button that loads paints only when
 * clicked, a suspension checkbox read from the "suspension" call, and, for single-player picks
 * only, a final-drive card. That card has a slider whose value is kept in a per-model draft on
 * garage, and an optional per-gear speed table that refreshes whenever the slider moves. Small
 * scope objects hold the page, the controls and the values their event handlers need. After each
 * awaited call, the code compares mine with garage.generation and stops if they differ, so a
 * superseded load adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Windows.Interop;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Principal;
using BitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using BitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using PixelFormat = System.Windows.Media.PixelFormat;
using Point = System.Windows.Point;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Vector = System.Windows.Vector;
using IWin32Window = System.Windows.Forms.IWin32Window;

public partial class Garage : Window {
 private sealed partial class DrivePageState {
  internal sealed partial class SpeedTableScope {
   /// <summary>
   /// Each gear's top speed is speed_factor divided by the final-drive ratio: the default column
   /// uses the car's original ratio and the selected column uses the slider. For example, factor
   /// 350 with default 3.5 gives 100.0, and with the slider at 4.0 gives 87.5. A factor of zero or
   /// less shows a dash. A new row list replaces ItemsSource on every call.
   /// </summary>
   public void RefreshSpeeds(){
    table.ItemsSource=speedRows.Select(g=>{
     double factor=N(g,"speed_factor",0d);
     return D(new object[]{
      "gear",S(g,"name",""),
      "ratio",N(g,"ratio",0d).ToString("0.000",CultureInfo.InvariantCulture),
      "default_speed",factor>0d?(factor/gearing.defaultRatio).ToString("0.0",CultureInfo.InvariantCulture):"—",
      "selected_speed",factor>0d?(factor/gearing.ratio.Value).ToString("0.0",CultureInfo.InvariantCulture):"—"});
    }).ToList();
   }
   /// <summary>
   /// Runs through the updateSpeeds delegate, which LoadTuning assigns before it subscribes this
   /// handler.
   /// </summary>
   public void OnRatioChanged(object s,RoutedPropertyChangedEventArgs<double> e){
    updateSpeeds();
   }
  }

  public async Task LoadTuning(){
   var tuningScope=new TuningScope();
   tuningScope.page=this;
   // Clearing first means calling this again rebuilds the cards instead of stacking duplicates.
   tuning.Children.Clear();
   tuning.Children.Add(garage.Text("Vehicle tuning",20d,true));
   var livery=garage.Section(tuning,"Paint and livery");
   tuningScope.liveryCard=(StackPanel)livery.Content;
   tuningScope.liveryCard.Children.Add(garage.Text("Load this car’s available paints when you want to change its livery.",12d,false));
   tuningScope.liveryCard.Children.Add(garage.Btn("Load available paints",tuningScope.LoadLivery,false));
   var suspensionCard=(StackPanel)garage.Section(tuning,"Suspension protection").Content;
   try{
    var suspensionScope=new SuspensionScope();
    suspensionScope.tuningScope=tuningScope;
    suspensionScope.page=this;
    var suspension=await garage.Call("suspension",D(new object[]{"model",S(car,"model","")}));
    // If the generation changed while awaiting, this load belongs to an older page and must not
    // add controls.
    if(mine!=garage.generation) return;
    suspensionScope.cb=garage.Check("Unbreakable suspension",B(suspension,"enabled"));
    // The box is editable only when the feature is supported and no session is running.
    suspensionScope.cb.IsEnabled=B(suspension,"supported")&&!B(suspension,"running");
    suspensionCard.Children.Add(suspensionScope.cb);
    suspensionCard.Children.Add(garage.Text("Applies to "+S(car,"label","")+" on next launch. Existing damage is not repaired.",12d,false));
    suspensionScope.cb.Click+=suspensionScope.OnSuspensionClick;
   }catch(Exception ex){
    // A failed suspension call only shows its message here and loading continues; the final-drive
    // call below has no catch, so its errors reach the caller.
    suspensionCard.Children.Add(garage.Text(ex.Message,12d,false));
   }
   // A pick with no "via" entry counts as single player.
   if(S(garage.pick,"via","sp")!="sp") return;
   var driveCard=(StackPanel)garage.Section(tuning,"Final drive · single player").Content;
   var drive=await garage.Call("finaldrive",D(new object[]{"model",S(car,"model","")}));
   if(mine!=garage.generation) return;
   if(!B(drive,"supported")){
    driveCard.Children.Add(garage.Text(S(drive,"reason","This car does not support final-drive adjustment."),12d,false));
    return;
   }
   var gearing=new GearingScope();
   gearing.tuningScope=tuningScope;
   gearing.page=this;
   gearing.defaultRatio=N(drive,"original",0d);
   driveCard.Children.Add(garage.Text("Default final drive: "+gearing.defaultRatio.ToString("0.000",CultureInfo.InvariantCulture),14d,true));
   // The draft survives reloads for the same model and is reseeded from the server only when the
   // car's model differs, with ratio 3.5 used when none is given.
   if(S(garage.driveGearingDraft,"model","")!=S(car,"model","")){
    garage.driveGearingDraft=D(new object[]{"model",S(car,"model",""),"enabled",B(drive,"enabled"),"ratio",N(drive,"ratio",3.5)});
   }
   gearing.customDrive=garage.Check("Use custom final drive for this car",B(garage.driveGearingDraft,"enabled"));
   driveCard.Children.Add(gearing.customDrive);
   gearing.customDrive.Click+=gearing.OnCustomDriveClick;
   // The slider runs from 0.5 to 8 in steps of 0.01, and StoreDraftRatio is passed as its
   // callback.
   gearing.ratio=garage.Slide(driveCard,"Final-drive ratio",N(garage.driveGearingDraft,"ratio",3.5),0.5,8d,0.01,StoreDraftRatio);
   // Writes back whatever value the slider ended up holding, so the draft matches the control.
   garage.driveGearingDraft["ratio"]=gearing.ratio.Value;
   var speeds=Obj(Val(drive,"speeds",null));
   if(B(speeds,"available")){
    var speedScope=new SpeedTableScope();
    speedScope.gearing=gearing;
    speedScope.tuningScope=tuningScope;
    speedScope.page=this;
    driveCard.Children.Add(garage.Text("Theoretical top speed by gear",14d,true));
    speedScope.speedRows=Rows(speeds,"gears");
    // The table starts empty and its columns are renamed afterwards; updateSpeeds below fills the
    // rows.
    speedScope.table=garage.Table(driveCard,new List<Dictionary<string,object>>(),new string[]{"gear","ratio","default_speed","selected_speed"});
    speedScope.table.Columns[0].Header="Gear";
    speedScope.table.Columns[0].Width=new DataGridLength(60d);
    speedScope.table.Columns[1].Header="Ratio";
    speedScope.table.Columns[1].Width=new DataGridLength(80d);
    speedScope.table.Columns[2].Header="Default (km/h)";
    speedScope.table.Columns[3].Header="Selected (km/h)";
    // The delegate is set before the handler is attached and before the first call, so neither
    // path finds it unassigned.
    speedScope.updateSpeeds=speedScope.RefreshSpeeds;
    gearing.ratio.ValueChanged+=speedScope.OnRatioChanged;
    speedScope.updateSpeeds();
    driveCard.Children.Add(garage.Text("At "+N(speeds,"rpm",0d).ToString("N0",CultureInfo.InvariantCulture)+" rpm using "+S(speeds,"axle","")+" "+S(speeds,"tyre","")+" tyres. Selected speeds preview the slider value. Actual speeds depend on drag, wheel slip and setup changes."+(B(speeds,"awd")?" AWD estimates use the rear tyre reference.":""),12d,false));
   }else{
    driveCard.Children.Add(garage.Text("Gear-speed estimates unavailable: "+S(speeds,"reason","Missing car data."),12d,false));
   }
   // While a session is running, the checkbox, slider and save button are all disabled.
   gearing.customDrive.IsEnabled=!B(drive,"running");
   gearing.ratio.IsEnabled=!B(drive,"running");
   driveCard.Children.Add(garage.Text("Higher = shorter gearing and more acceleration; lower = longer gearing. Save, close EVO, then press Drive. Original files are restored after EVO closes. Online joins are blocked while active.",12d,false));
   var save=garage.Btn("Save final drive",gearing.SaveFinalDrive,true);
   save.IsEnabled=!B(drive,"running");
   driveCard.Children.Add(save);
   if(B(drive,"running")){
    driveCard.Children.Add(garage.Text("Close EVO before changing gearing.",12d,false));
   }
  }

  /// <summary>
  /// After cancelling, the status is fetched again so the launch view shows the backend's actual
  /// state.
  /// </summary>
  public async Task CancelDrive(){
   await garage.Call("drive/cancel",null);
   showLaunch(await garage.Call("drive/status",null));
  }

  public async Task StartDrive(){
   // A second start is ignored while a launch is already running.
   if(launchRunning) return;
   Keyboard.ClearFocus();
   state.Text="Starting…";
   progress.Visibility=Visibility.Visible;
   garage.status.Text="Starting EVO session…";
   try{
    // The request gets a shallow copy of the current pick.
    await garage.Call("drive/start",new Dictionary<string,object>(garage.pick));
   }catch{
    // On failure the idle text and hidden progress bar are restored, then the error is rethrown to
    // the caller. On success the progress bar stays visible until showLaunch handles the status.
    progress.Visibility=Visibility.Collapsed;
    state.Text="Ready when you are.";
    throw;
   }
   showLaunch(await garage.Call("drive/status",null));
  }

  public async Task RefreshDrive(){
   // Pending settings drafts are flushed before the status request.
   await garage.FlushSettingsDrafts();
   var status=await garage.Call("drive/status",null);
   // A status that arrives after the page generation changed is dropped.
   if(mine!=garage.generation) return;
   showLaunch(status);
  }
 }

 private sealed partial class DriveSectionTab {
  public DrivePageState page;
  public string section;

  private async Task ShowDrive(){
   await page.garage.Navigate("Drive");
  }

  public async Task LoadAssists(){
   // The page's generation token is passed along, and the result is stored in assistsLoaded.
   page.assistsLoaded=await page.garage.AssistsPage(page.assists,page.mine);
  }
 }
}
