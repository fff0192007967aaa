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
class AssistsLoader{public DriveContext drive;public string section;public async void OnClick(object s,System.Windows.RoutedEventArgs e){await LoadAssists();}
public async Task LoadAssists(){drive.assistsLoaded=await drive.garage.ChooseAssists(drive.assists,drive.mine);}}
class NavLink{public string target;public Garage garage;public async Task Open(){Keyboard.ClearFocus();await garage.Navigate(target);}}
class DriveContext{public Dictionary<string,object> car;public StackPanel session,tuning,assists;public bool assistsLoaded,assistsLoading;public StackPanel liveryCard;public Button cancel;public TextBlock state;public Garage garage;public int mine;
 /// <summary>
 /// Results are dropped when the garage generation has moved on since this context was created, so
 /// a slow reply cannot overwrite a newer page.
 /// </summary>
 public async Task LoadLivery(){garage.status.Text="Reading vehicle paint options…";Dictionary<string,object> ja=await garage.Call("livery",D("model",S(car,"model","")));if(mine!=garage.generation)return;var owned=Rows(ja,"cars").FirstOrDefault(x=>S(x,"model","")==S(car,"model",""));var paints=Arr(ja,"paints");liveryCard.Children.Clear();liveryCard.Children.Add(garage.Text("Livery",17,true));
  // Paint choices need both a saved copy of the car and at least one paint; a display name falls
  // back to the file name without its extension, with underscores shown as spaces.
  if(owned!=null && paints.Count>0){var names=Obj(Val(ja,"names",null));var choices=garage.Select("Livery",paints.Select(x=>new Choice(x,S(names,Convert.ToString(x),Path.GetFileNameWithoutExtension(Convert.ToString(x).Replace('\\','/')).Replace('_',' ')),null)),null);liveryCard.Children.Add(choices);liveryCard.Children.Add(garage.Btn("Apply livery",async()=>await garage.Act("livery/apply",D("model",S(car,"model",""),"file",S(owned,"file",""),"color",Selected(choices).Value),"Livery saved",true),false));}
  else liveryCard.Children.Add(garage.Text("Save this car in EVO first to select its paint.",12,false));garage.status.Text="Paint options loaded";}
 /// <summary>
 /// Settings drafts are flushed before the status call. An idle phase with an empty fault shows the
 /// ready message, and the cancel button is hidden only while idle.
 /// </summary>
 public async Task RefreshStatus(){await garage.FlushSettingsDrafts();Dictionary<string,object> ja=await garage.Call("drive/status",null);if(mine!=garage.generation)return;bool idle=S(ja,"phase","")=="idle";state.Text=idle&&S(ja,"fault","")==""?"Ready when you are.":(S(ja,"hint",S(ja,"phase",""))+" "+S(ja,"fault","")).Trim();cancel.Visibility=idle?Visibility.Collapsed:Visibility.Visible;}}
}
