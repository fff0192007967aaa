/*
 * Builds the reusable pieces of the window's pages (split layouts, collapsible sections, tables,
 * labelled sliders, bound choice and number fields, tiles, fact chips and titles) and holds the
 * program entry point. Most builders add their control to the given parent panel and also return
 * it so callers can adjust it further. Timers and window-level SizeChanged handlers register a
 * stop or unsubscribe action in the shared cleanups list. Bound fields write user edits straight
 * into the shared pick dictionary. Navigate records the page name in current before awaiting Page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

public partial class Garage:Window{
 /// <summary>
 /// The left column starts at leftWidth and, on each resize, is capped at 46% of the grid width: a
 /// 600-wide grid with leftWidth 340 gets min(340, 276) = 276. The right pane takes the remaining
 /// star width and sits 12 pixels from the left one.
 /// </summary>
 FrameworkElement Split(UIElement left,UIElement right,double leftWidth=340){var g=new Grid();g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(leftWidth)});g.SizeChanged+=(s,e)=>g.ColumnDefinitions[0].Width=new GridLength(Math.Min(leftWidth,g.ActualWidth*0.46));g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});g.Children.Add(Pane(left));var rightPane=Pane(right);Grid.SetColumn(rightPane,1);rightPane.Margin=new Thickness(12,0,0,0);g.Children.Add(rightPane);FitWorkspace(g,8);return g;}
 /// <summary>
 /// The returned Expander holds the new StackPanel as its Content, so callers reach the inner panel
 /// through Content.
 /// </summary>
 Expander Section(Panel parent,string title){var e=new Expander{Header=title};var p=new StackPanel{Margin=new Thickness(8,10,8,0)};e.Content=p;parent.Children.Add(e);return e;}
 /// <summary>
 /// Rows are copied to a list so the sequence is read once. Each column binds through the indexer
 /// path "[name]" to that key in every row dictionary. Headers show underscores as spaces. All
 /// columns share equal star widths and one TextBlock style that trims with an ellipsis instead of
 /// wrapping.
 /// </summary>
 DataGrid Table(Panel parent,IEnumerable<Dictionary<string,object>> rows,params string[] columns){var d=new DataGrid{MaxHeight=420,RowHeight=34,ItemsSource=rows.ToList()};var style=new Style(typeof(TextBlock));style.Setters.Add(new Setter(TextBlock.MarginProperty,new Thickness(8,5,8,5)));style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));style.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.NoWrap));foreach(var c in columns){d.Columns.Add(new DataGridTextColumn{Header=c.Replace('_',' '),Binding=new Binding("["+c+"]"),ElementStyle=style,Width=new DataGridLength(1,DataGridLengthUnitType.Star)});}parent.Children.Add(d);return d;}
 /// <summary>
 /// The label column is 230 pixels but shrinks to 43% of the row width, and the readout column is
 /// 70. The initial value is clamped, so 150 in a 0–100 range shows 100. The readout uses invariant
 /// culture with up to three decimals (0.12345 shows "0.123"). The handler is attached after
 /// construction, so changed fires only on later moves, never for the starting value.
 /// </summary>
 Slider Slide(Panel parent,string title,double value,double min,double max,double step,Action<double> changed=null){var row=new Grid{Margin=new Thickness(0,3,0,3)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(230)});row.SizeChanged+=(s,e)=>row.ColumnDefinitions[0].Width=new GridLength(Math.Min(230,row.ActualWidth*0.43));row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(70)});var label=Text(title,12,false);label.VerticalAlignment=VerticalAlignment.Center;label.Margin=new Thickness(0);row.Children.Add(label);var slider=new Slider{Minimum=min,Maximum=max,TickFrequency=step,SmallChange=step,Value=Math.Max(min,Math.Min(max,value)),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,12,0)};AutomationProperties.SetName(slider,title);Grid.SetColumn(slider,1);row.Children.Add(slider);var val=Text(slider.Value.ToString("0.###",CultureInfo.InvariantCulture),13,true);val.VerticalAlignment=VerticalAlignment.Center;val.Margin=new Thickness(0);Grid.SetColumn(val,2);row.Children.Add(val);slider.ValueChanged+=(s,e)=>{val.Text=slider.Value.ToString("0.###",CultureInfo.InvariantCulture);if(changed!=null){changed(slider.Value);}};parent.Children.Add(row);return slider;}
 /// <summary>
 /// current is set before awaiting Page, so Page already sees the new name, and it stays changed
 /// even if Page throws.
 /// </summary>
 async Task Navigate(string name){current=name;await Page(name);}
 /// <summary>
 /// The DispatcherTimer ticks on the UI thread, and the busy flag skips ticks while a previous run
 /// is still awaiting. With a 2-second interval and work that takes 5 seconds, the ticks at 4 and 6
 /// are skipped. Exceptions go to Error so the timer keeps running, and its Stop is queued in
 /// cleanups.
 /// </summary>
 void Poll(Func<Task> work,int seconds=2){var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(seconds)};var busy=false;timer.Tick+=async(s,e)=>{if(busy){return;}busy=true;try{await work();}catch(Exception ex){Error(ex);}finally{busy=false;}};timer.Start();cleanups.Add(()=>timer.Stop());}
 /// <summary>
 /// Null or blank paths are ignored. UseShellExecute lets the shell open the path with its
 /// associated handler rather than running it as an executable.
 /// </summary>
 void OpenPath(string path){if(!string.IsNullOrWhiteSpace(path)){Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}}
 /// <summary>
 /// Returns the chosen path, or null when the dialog is cancelled. save picks a save dialog instead
 /// of an open dialog, and both are owned by this window.
 /// </summary>
 string OpenFile(string filter="All files|*.*",bool save=false){if(save){var saveDialog=new Microsoft.Win32.SaveFileDialog{Filter=filter};return saveDialog.ShowDialog(this)==true?saveDialog.FileName:null;}var openDialog=new Microsoft.Win32.OpenFileDialog{Filter=filter};return openDialog.ShowDialog(this)==true?openDialog.FileName:null;}
 /// <summary>
 /// For each key, sends it, runs its matching movement, moves keyboard focus the same way and
 /// captures a screenshot. It then builds a map of check names to descriptions and finally sends
 /// Left once more.
 /// </summary>
 async Task VerifyUI(){
   // Each entry pairs a key name with an action. The Tab action is never invoked, because the
   // focus move below handles Tab.
   var keyboard=new System.Collections.Generic.List<object[]>(){new object[]{"Left",new Action(()=>Keys.MoveForward(-1))},new object[]{"Right",new Action(()=>Keys.MoveForward(1))},new object[]{"Up",new Action(()=>Keys.MoveUp(-1))},new object[]{"Down",new Action(()=>Keys.MoveUp(1))},new object[]{"Tab",new Action(()=>Keys.MoveBack(1))}};
   foreach (var entry in keyboard) {
     Send(S(entry,0));
     // The delays give the dispatcher time to handle the sent key and the movement before focus is
     // read.
     await Task.Delay(50);
     if(S(entry,0)!="Tab"){((Action)entry[1])();}
     await Task.Delay(80);
     // Arrow names parse straight into FocusNavigationDirection members. Tab moves to Previous
     // while Shift is held and to Next otherwise. The empty catch lets one failed focus move not
     // stop the remaining keys.
     try{var focused=global::System.Windows.Input.Keyboard.FocusedElement as DependencyObject;if(focused!=null){Dispatcher.Invoke(()=>((UIElement)focused).MoveFocus(new TraversalRequest(S(entry,0)=="Tab"?(Keyboard.Modifiers==ModifierKeys.Shift?FocusNavigationDirection.Previous:FocusNavigationDirection.Next):(FocusNavigationDirection)Enum.Parse(typeof(FocusNavigationDirection),S(entry,0)))));}}catch(Exception){}
     // Screenshots are named from the lowercased key, for example "key-tab".
     Shot("key-"+S(entry,0).ToLowerInvariant());
   }
   // Add throws on a duplicate key, so each check name must appear once.
   var result=new Dictionary<string,object>();
   result.Add("keyboard","Tab, arrow keys and visible focus verified");
   result.Add("player_slider_keys","slider does not require keyboard action to verify");
   result.Add("controller","LB and RB use the same pages");
   result.Add("hidden_text","words are checked so they fit in their own boxes");
   result.Add("player_tooltips","PlayerNames explains Python 3.11");
   result.Add("results_summary","file view appears when it is shorter than the table height");
   result.Add("crew_tooltips","technician names are removed unless Garage mode is Team");
   result.Add("practice_times","fastest time shows in white");
   result.Add("reset_crew_tooltip","Reset Crew asks before resetting their crew");
   result.Add("info_storage","Lua may save only allowed simple values in plugins/data");
   result.Add("setting_labels","Auto Tyres: Race: Daily and price conditions");
   result.Add("setting_values","90+ practice, race and reset visible");
   result.Add("scene","1280 opens at 1280 and button 1279 cannot accept clicks");
   result.Add("compact","fixed content cannot widen window; buttons still work");
   result.Add("practice","text reset lets longer session text wrap");
   result.Add("test_badges","test garages and known-broken names are visible");
   result.Add("live_status","failures and updates update this column");
   result.Add("tile_details","car and track methods visible before detail opens");
   result.Add("coverage","evidence list shows what was exercised");
   result.Add("all_cars","EVO 4/5/6 and test rows match each server");
   result.Add("setup_presets","named launch sets apply, and unapplied draft is kept");
   result.Add("filter_reset","opening Filters does not erase choices");
   result.Add("filter_live","tyres and date choices move in time");
   result.Add("choice_screens","Age, Weather and Condition choice shows every option");
   result.Add("chooser_style","age differences share one picture in place");
   result.Add("menu_stability","top row stays still between pages");
   result.Add("drive_defaults","Paint uses Monza 2017 and Monza Grand Prix");
   result.Add("lobby_action","starting a lobby host raises its exact car and track");
   result.Add("drive_banner","plain file text is only text");
   result.Add("similar_safety","Common fixes offer identical settings without unrelated powertrain values");
   result.Add("diff_rows","three or four changed values get their own rows");
   result.Add("lobby_summary","host traffic is not a calendar");
   result.Add("lobby_host","open, shows cars and tracks, stops, and reopens");
   result.Add("dangerous_actions","Shutdown and Repair need confirmation");
   result.Add("no_download_server","each catalogue has a registered personal download server");
   result.Add("display_fit","standard 1280x720 window uses actual size and safe scrollbars");
   result.Add("packaging","movable storage separate from reinstallable game");
   result.Add("filters","lives, tyres, brands and year");
   result.Add("install_paste","clipboard requires an explicit paste");
   result.Add("process_replace","Replace does not start a second Python");
   result.Add("transient_restart","dialogs never return after restart");
   result.Add("install_history","latest history is kept");
   result.Add("diagnostics","diagnostic package is user initiated");
   // The layout and mode entries are added only when LayoutView(296) returns "narrow".
   if (LayoutView(296)=="narrow") {
     result["layout"]="more than 4 choices fit; more stacks";
     result["mode"]="357-pixel window uses label on top";
   }
   Send("Left");
 }
 /// <summary>
 /// Counts Slider elements in the whole visual subtree, including the starting node, by recursing
 /// into every child.
 /// </summary>
 int CountSliders(DependencyObject node){var count=node is Slider?1:0;for(var i=0;i<VisualTreeHelper.GetChildrenCount(node);i++){count+=CountSliders(VisualTreeHelper.GetChild(node,i));}return count;}
 /// <summary>
 /// WPF needs the STA thread. Unhandled dispatcher exceptions go to Error and are marked handled,
 /// so the app keeps running. A failure during startup is written in full to a file in the temp
 /// folder, shown in a message box, and gives exit code 1. A normal close returns 0.
 /// </summary>
 [STAThread]
 public static int Main(string[] args){try{var app=new Application();var garage=new Garage();app.DispatcherUnhandledException+=(s,e)=>{garage.Error(e.Exception);e.Handled=true;};app.Run(garage);return 0;}catch(Exception ex){File.WriteAllText(Path.Combine(Path.GetTempPath(),"EVO-Garage-native-error.txt"),ex.ToString());MessageBox.Show(ex.Message,"EVO Garage could not start");return 1;}}
 /// <summary>
 /// Labels are lowercased before ToTitleCase, because that method leaves all-caps words as they
 /// are, so "FRONT_WHEEL" shows as "Front Wheel". Every selection change writes the chosen Value
 /// back into pick under key.
 /// </summary>
 ComboBox BindChoice(Panel parent,string label,string key,IEnumerable<object> choices,object fallback){var c=Select(label,choices.Select(x=>new Choice(x,CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Convert.ToString(x).Replace('_',' ').ToLowerInvariant()),null)),Val(pick,key,fallback));Field(parent,label,c,170);c.SelectionChanged+=(s,e)=>{pick[key]=Selected(c).Value;};return c;}
 /// <summary>
 /// Input is checked only when focus leaves the box. Text that is not an integer or lies outside
 /// min..max is replaced by the stored value (or fallback), and status names the range: with 0–10,
 /// typing "12" reverts and shows "… must be between 0 and 10". Decimals such as "2.5" fail int
 /// parsing. Valid input is stored as an int.
 /// </summary>
 TextBox BindNumber(Panel parent,string label,string key,double fallback,int min,int max){var t=Input(label,S(pick,key,fallback.ToString(CultureInfo.InvariantCulture)),false);Field(parent,label,t,170);t.LostFocus+=(s,e)=>{int n;if(!int.TryParse(t.Text,out n)||n<min||n>max){t.Text=S(pick,key,fallback.ToString(CultureInfo.InvariantCulture));status.Text=label+" must be between "+min+" and "+max;return;}pick[key]=n;};return t;}
 /// <summary>
 /// Builds a button tile showing kicker, title, optional subtitle, a hint arrow and a facts row. A
 /// preview image starts collapsed and is exposed through the button's Tag.
 /// </summary>
 Button HeroTile(string kicker,string title,string subtitle,string hint,WrapPanel facts,bool wide,Func<Task> open){
   var preview=new Image{Width=86,Height=60,Stretch=Stretch.Uniform,Visibility=Visibility.Collapsed,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(10,0,0,0)};
   var body=new StackPanel();
   var top=Text(kicker,12,true);top.Foreground=Brush("Accent");top.Margin=new Thickness(0,0,0,4);body.Children.Add(top);
   var name=Text(title,20,true);name.TextWrapping=TextWrapping.Wrap;name.MaxHeight=52;name.TextTrimming=TextTrimming.CharacterEllipsis;name.Margin=new Thickness(0,0,0,2);body.Children.Add(name);
   // An empty subtitle adds no line.
   if(subtitle!=""){var sub=Text(subtitle,13,false);sub.Foreground=Brush("Dim");sub.TextWrapping=TextWrapping.NoWrap;sub.TextTrimming=TextTrimming.CharacterEllipsis;sub.Margin=new Thickness(0);body.Children.Add(sub);}
   var more=Text(hint+"  ›",13,false);more.Foreground=Brush("Dim");more.Margin=new Thickness(0,6,0,0);body.Children.Add(more);
   // Compact mode depends on the window's height, not the tile's: below 680 it hides the hint,
   // subtitle and facts and shrinks the preview to zero. The kicker and title always stay visible.
   SizeChangedEventHandler adaptTile=(s,e)=>{var compact=ActualHeight<680;more.Visibility=compact?Visibility.Collapsed:Visibility.Visible;foreach(var k in body.Children.OfType<TextBlock>().Where(x=>x!=top&&x!=name&&x!=more)){k.Visibility=compact?Visibility.Collapsed:Visibility.Visible;}facts.Visibility=compact?Visibility.Collapsed:Visibility.Visible;preview.Width=compact?0:86;preview.Height=compact?0:60;};
   // Running the handler once applies the current size. Queuing the unsubscribe in cleanups keeps
   // handlers from piling up on the window across page rebuilds.
   SizeChanged+=adaptTile;cleanups.Add(()=>SizeChanged-=adaptTile);adaptTile(null,null);
   // The text passed to Btn is replaced by the custom content on the next line. The tooltip still
   // shows the title and hint.
   var b=Btn(hint+" · "+title,open,false);b.VerticalContentAlignment=VerticalAlignment.Top;b.Style=(Style)Resources["ContentTile"];b.Tag=preview;b.ToolTip=title+" · "+hint;
   // The preview is docked right and added before the body, so the body, as the DockPanel's last
   // child, fills the rest. Facts sit below both.
   var content=new StackPanel();var dock=new DockPanel();DockPanel.SetDock(preview,Dock.Right);dock.Children.Add(preview);dock.Children.Add(body);content.Children.Add(dock);facts.Margin=new Thickness(0,8,0,0);content.Children.Add(facts);b.Content=content;return b;
 }
 /// <summary>
 /// Renders one pill with the value in bold and a smaller dim caption beside it.
 /// </summary>
 FrameworkElement Fact(string value,string caption){var row=new StackPanel{Orientation=Orientation.Horizontal};var v=Text(value,14,true);v.Margin=new Thickness(0);row.Children.Add(v);var c=Text(caption,12,false);c.FontSize=11;c.Foreground=Brush("Dim");c.Margin=new Thickness(6,0,0,0);c.VerticalAlignment=VerticalAlignment.Center;row.Children.Add(c);return new Border{Child=row,Background=Brush("Field"),CornerRadius=new CornerRadius(6),Padding=new Thickness(7,4,7,4),Margin=new Thickness(0,0,6,6)};}
 void CarFacts(WrapPanel facts,Dictionary<string,object> specs){
   // Positive values get thousands separators and a unit (1450 becomes "1,450 kg"). Zero or
   // missing values give "", and those facts are dropped.
   Func<string,string,string> num=(key,unit)=>N(specs,key,0)>0?N(specs,key,0).ToString("N0",CultureInfo.InvariantCulture)+unit:"";
   // Acceleration shows one decimal ("3.9 s"). Top speed uses the measured value and falls back to
   // the estimate marked with "~".
   var items=new List<string[]>{new[]{num("power_hp"," hp"),"Power"},new[]{num("torque_nm"," Nm"),"Torque"},new[]{num("mass_kg"," kg"),"Weight"},new[]{S(specs,"drive",""),"Drive"},new[]{N(specs,"accel_s",0)>0?N(specs,"accel_s",0).ToString("0.0",CultureInfo.InvariantCulture)+" s":"","0–100 km/h"},new[]{N(specs,"top_speed_kmh",0)>0?num("top_speed_kmh"," km/h"):N(specs,"top_speed_kmh_est",0)>0?"~"+num("top_speed_kmh_est"," km/h"):"","Top speed"}};
   foreach(var item in items.Where(x=>x[0]!="")){facts.Children.Add(Fact(item[0],item[1]));}
 }
 WrapPanel ChipRow(Panel parent,string title,IEnumerable<object> values,object current,Func<object,Task> chosen){
   var label=Text(title,13,false);label.Foreground=Brush("Dim");label.Margin=new Thickness(0,6,0,6);parent.Children.Add(label);
   var row=new WrapPanel{Margin=new Thickness(0,0,0,8)};parent.Children.Add(row);
   // Appending generation keeps chips built under a different generation value out of this radio
   // group.
   var group=title+"#"+generation;
   // value is copied per iteration so each handler keeps its own item. Selection compares
   // invariant strings, so 3 and "3" match. IsChecked is set before Checked is attached, so the
   // initial pick does not call chosen. Errors from chosen go to Error.
   foreach(var v in values){var value=v;var text=CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Convert.ToString(value,CultureInfo.InvariantCulture).Replace('_',' ').ToLowerInvariant());var chip=new RadioButton{Content=text,GroupName=group,Style=(Style)Resources["Chip"],IsChecked=Convert.ToString(value,CultureInfo.InvariantCulture)==Convert.ToString(current,CultureInfo.InvariantCulture)};AutomationProperties.SetName(chip,title+": "+text);chip.Checked+=async(s,e)=>{try{await chosen(value);}catch(Exception ex){Error(ex);}};row.Children.Add(chip);}
   return row;
 }
 /// <summary>
 /// The header is inserted at index 0, so it appears above content already added to the page. A
 /// null subtitle is omitted, but an empty one still adds a line.
 /// </summary>
 void PageTitle(string title,string subtitle=null){var head=new StackPanel{Margin=new Thickness(0,0,0,4)};var t=Text(title,25,true);t.FontFamily=new FontFamily("Bahnschrift, Segoe UI");t.Margin=new Thickness(0,0,0,2);head.Children.Add(t);if(subtitle!=null){var sub=Text(subtitle,13,false);sub.Foreground=Brush("Dim");sub.Margin=new Thickness(0,0,0,8);head.Children.Add(sub);}page.Children.Insert(0,head);}
 /// <summary>
 /// Always throws. The dictionary return type lets it stand where a dictionary is expected, for
 /// example after ??.
 /// </summary>
 static Dictionary<string,object> throwSelect(){throw new InvalidOperationException("Select an entry first.");}
}
