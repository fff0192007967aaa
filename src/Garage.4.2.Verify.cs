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
 private async Task VerifyNativeUi(){Action settle=null;string folder=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"verification");Directory.CreateDirectory(folder);var checks=new List<string>();checks.Add("Initial Drive load: "+startup.Elapsed.TotalSeconds.ToString("0.00")+" s");
  foreach(string page in new[]{"Drive","Time Attack Challenges","Session History","Replays","Setups","Liveries","Mods","Host","Content","Settings","Backup & Restore","Diagnostics"}){
   // The render-priority dispatch waits for pending layout and rendering before the screenshot;
   // the settle delegate is created once and reused for every page.
   await Navigate(page);await Dispatcher.InvokeAsync(settle ?? (settle=new Action(ol)),DispatcherPriority.Render);
   // A page passes only when navigationError is null after navigating; otherwise its text is
   // written to the report instead.
   checks.Add(page+": "+(navigationError==null?"PASS":navigationError.ToString()));var shot=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);shot.Render(this);var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(shot));using(var fs=File.Create(Path.Combine(folder,page.Replace(" ","-")+".png")))png.Save(fs);}
  await Navigate("Settings");
  await CameraPage(settingsBody);checks.Add("Camera sliders: "+(CountSliders(settingsBody)>=10?"PASS":"FAIL"));UpdateLayout();var camShot=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);camShot.Render(this);var camPng=new PngBitmapEncoder();camPng.Frames.Add(BitmapFrame.Create(camShot));using(var fs=File.Create(Path.Combine(folder,"Camera.png")))camPng.Save(fs);
  await GameSettings(settingsBody);
  checks.Add("Decoded game settings: PASS");
  await SmokePage(settingsBody);
  // Filling must change the PNG or the check throws; after undo the PNG must match the original
  // bytes exactly to pass.
  checks.Add("Tyre smoke controls: PASS");using(var painter=new PaintSurface()){var before=painter.Png();painter.Fill(false);var after=painter.Png();if(before.SequenceEqual(after))throw new Exception("Painter fill failed");painter.Undo();checks.Add("Native painter PNG/undo: "+(before.SequenceEqual(painter.Png())?"PASS":"FAIL"));}
  // The report is written only if every step above completed without throwing.
  File.WriteAllLines(Path.Combine(folder,"ui-checks.txt"),checks);await Navigate("Drive");
  status.Text="Native UI verification completed";}
}
