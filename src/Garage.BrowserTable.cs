/*
 * Builds a browser page for installed cars or tracks. It fetches items from the backend and adds
 * display fields to each row, then lays out a filter bar, a table and a details pane. Every filter
 * control reruns one closure that rebuilds the table's ItemsSource from the captured rows. Each
 * selection change starts an async details load that fetches a thumbnail and, for cars,
 * final-drive support. After every await, results are dropped if generation no longer equals mine,
 * or if a newer selection has bumped previewRequest.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using Path = System.IO.Path;

public partial class Garage : Window {
/// <summary>
/// Handler for the Back button; it returns to the Drive page.
/// </summary>
async Task Driver(){ await Navigate("Drive"); }
async Task Browser(int mine,bool cars){
string kind=cars?"cars":"tracks";
var response=await Call("drive/browser",D("kind",kind));
// Another page render started while the call was awaiting, so this one stops before touching the
// shared page.
if(mine!=generation)return;
// Adds computed fields used by both the table and the text search, e.g. tags
// [{label:"Drift"},{label:"GT3"}] give tag_labels "Drift, GT3"; a tag without a label contributes
// an empty string here.
var rows=Rows(response,"items");foreach(var x in rows){x["favourite_label"]=B(x,"favourite")?"★":"";x["tag_labels"]=string.Join(", ",Arr(x,"tags").Select(y=>S((Dictionary<string,object>)y,"label","")));}
var top=Bar(page);top.Children.Add(Btn("Back to Drive",Driver,false));top.Children.Add(Btn("Refresh content",Show,false));
LibraryText(page,cars?"Your cars":"Tracks & layouts",26,true);LibraryText(page,"Search, bookmark and organise your installed content. Select an item to see its details.",13,false);
foreach(var n in Arr(response,"notes"))LibraryText(page,Convert.ToString(n),13,false);
var leftPanel=Card(page,null);var bar=Bar(leftPanel);var search=Input(cars?"Search cars":"Search tracks","", false);Field(bar,"Search names, variants, layouts or tags",search,300);
// The brand combo is always created so the filter can read it, but it is only shown for cars. Its
// entries are the sorted, distinct brands other than "Unknown". Tag entries use the label and fall
// back to the key, matching the filter's comparison.
var favourites=Check("Favourites only",false);bar.Children.Add(favourites);var more=Section(leftPanel,"More filters");var filters=Bar((StackPanel)more.Content);var source=Strings("Content source",new object[]{"All content","Stock","Mods"},null);Field(filters,"Source",source,150);var brand=Strings("Brand",new object[]{"All brands"}.Concat(rows.Select(x=>S(x,"brand","Unknown")).Where(x=>x!="Unknown").Distinct().OrderBy(x=>x).Cast<object>()),null);if(cars)Field(filters,"Manufacturer",brand,180);var tags=Strings("Tags",new object[]{"All tags"}.Concat(rows.SelectMany(x=>Arr(x,"tags")).Select(x=>S((Dictionary<string,object>)x,"label",S((Dictionary<string,object>)x,"key",""))).Distinct().OrderBy(x=>x).Cast<object>()),null);Field(filters,"Tag",tags,160);var availability=Strings("Availability",new object[]{"All items","Ready to select","Needs attention"},null);Field(filters,"Availability",availability,180);
var count=LibraryText(leftPanel,"",12,false);
var tablePanel=new StackPanel();var right=new StackPanel();page.Children.Add(Split(tablePanel,right,460));
// Order matters: the header and width setup below addresses columns 0–3 by position.
var columns=cars?new[]{"favourite_label","label","variant","availability"}:new[]{"favourite_label","label","layout","availability"};
var table=Table(tablePanel,rows,columns);table.Height=500;table.MaxHeight=600;
table.Columns[0].Header="★";table.Columns[0].Width=new DataGridLength(36);table.Columns[1].Header=cars?"Car":"Track / layout";table.Columns[1].Width=new DataGridLength(2,DataGridLengthUnitType.Star);table.Columns[2].Header=cars?"Variant":"Layout";table.Columns[3].Header="Status";
var key=cars?browserCarKey:browserTrackKey;
// Preferred starting row: the remembered key, then the first favourite, then the first row; it is
// null when there are no rows.
var selected=rows.FirstOrDefault(x=>S(x,"key","")==key)??rows.FirstOrDefault(x=>B(x,"favourite"))??rows.FirstOrDefault();
int previewRequest=0;bool updatingFilters=false;Action filter=null;
Func<Task> details=async()=>{
var row=table.SelectedItem as Dictionary<string,object>;
// Each details run claims a new version; every later await compares it so a slower, older load
// cannot overwrite the pane for a newer selection.
int version=previewRequest=previewRequest+1;
right.Children.Clear();
if(row==null){LibraryText(right,"No content matches these filters.",18,true);return;}
// Stores the key so the next visit can reselect this item.
if(cars)browserCarKey=S(row,"key","");else browserTrackKey=S(row,"key","");
var card=Card(right,null);LibraryText(card,S(row,"label",""),23,true);
var picture=new Image{Height=260,Stretch=Stretch.Uniform};card.Children.Add(picture);
var status=LibraryText(card,"No cached preview available",12,false);
LibraryText(card,S(row,"availability",""),14,true).Foreground=Brush(B(row,"available")?"Accent":"Dim");
if(S(row,"reason","")!="")LibraryText(card,S(row,"reason",""),13,false);
if(cars){LibraryText(card,"Manufacturer: "+S(row,"brand","Unknown")+"  ·  Variant: "+S(row,"variant","Standard"),13,false);
LibraryText(card,"Model: "+S(row,"model","Unresolved"),12,false);}
else{LibraryText(card,"Layout: "+S(row,"layout","Default"),14,true);
// length_m is in metres, e.g. 5891 becomes "5.89 km"; invariant culture keeps the dot separator.
if(N(row,"length_m",0)>0)LibraryText(card,(N(row,"length_m",0)/1000.0).ToString("0.00",CultureInfo.InvariantCulture)+" km",13,false);
LibraryText(card,"Folder: "+S(row,"folder",S(row,"track","")),12,false);}
var favourite=Check("Favourite",B(row,"favourite"));card.Children.Add(favourite);var editTags=Input("Custom tags",S(row,"tag_labels",""),false);Field(card,"Tags · separate with commas",editTags,390);
// The button closures capture this row and these controls, so saving sends whatever the checkbox
// and text box hold at click time.
var actions=Bar(card);actions.Children.Add(Btn("Save favourite & tags",async()=>await Call("driver/tags",D("key",S(row,"key",""),"favourite",favourite.IsChecked==true,"tags",editTags.Text)),false));
var use=Btn(cars?"Use this car":"Use this layout",async()=>await Call(cars?"driver/choose-car":"driver/choose-track",D("key",S(row,"key",""))),true);use.IsEnabled=B(row,"available");actions.Children.Add(use);
if(!B(row,"mod"))LibraryText(card,"Listed in EVO’s stock catalogue. Packed game assets are not fully verified by this browser.",12,false);
try{
if(B(row,"available")){
var image=await Call("thumbnail",cars?D("preset",S(row,"id","")):D("track",S(row,"track","")));
if(mine!=generation||version!=previewRequest)return;
// OnLoad reads the whole file during EndInit rather than on first render; Freeze then makes the
// bitmap immutable before it is assigned.
string path=S(image,"path","");if(File.Exists(path)){var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.UriSource=new Uri(path);bitmap.EndInit();bitmap.Freeze();picture.Source=bitmap;status.Visibility=Visibility.Collapsed;}
if(cars){var d=await Call("finaldrive",D("model",S(row,"model","")));if(mine!=generation||version!=previewRequest)return;LibraryText(card,B(d,"supported")?"Final-drive adjustment available":"Final-drive adjustment unavailable: "+S(d,"reason",""),12,false);}
}
}catch(Exception ex){if(mine==generation&&version==previewRequest)status.Text="Preview unavailable: "+ex.Message;}
};
// Errors from details that escape its inner try are reported only while this page is still
// current.
table.SelectionChanged+=async(_,__)=>{try{await details();}catch(Exception ex){if(mine==generation)Error(ex);}};
// updatingFilters stops filter from re-entering itself while it is already running.
filter=()=>{if(updatingFilters)return;updatingFilters=true;
string term=(search.Text??"").ToLowerInvariant();string chosenSource=Convert.ToString(Selected(source).Value);string chosenBrand=Convert.ToString(Selected(brand).Value);string chosenTag=Convert.ToString(Selected(tags).Value);string chosenAvailability=Convert.ToString(Selected(availability).Value);
// A criterion is skipped when its choice is empty or an "All" entry. "Ready to select" keeps
// available rows and "Needs attention" keeps unavailable ones. The search term is a lowercase
// substring match over the listed fields joined by spaces.
var list=rows.Where(x=>(chosenSource==""||"All content".Equals(chosenSource,StringComparison.OrdinalIgnoreCase)||S(x,"source","")==chosenSource)&&(!cars||chosenBrand==""||chosenBrand=="All brands"||S(x,"brand","Unknown")==chosenBrand)&&(!favourites.IsChecked.GetValueOrDefault()||B(x,"favourite"))&&(chosenTag==""||chosenTag=="All tags"||Arr(x,"tags").OfType<Dictionary<string,object>>().Any(y=>S(y,"label",S(y,"key",""))==chosenTag))&&(chosenAvailability==""||"All items".Equals(chosenAvailability,StringComparison.OrdinalIgnoreCase)||("Ready to select".Equals(chosenAvailability,StringComparison.OrdinalIgnoreCase)==B(x,"available")))&&(term==""||string.Join(" ",S(x,"label",""),S(x,"variant",""),S(x,"layout",""),S(x,"track",""),S(x,"brand",""),S(x,"model",""),S(x,"tag_labels",""),S(x,"source",""),S(x,"availability",""),S(x,"reason","")).ToLowerInvariant().Contains(term))).ToList();
// For example, "12 of 40 shown".
table.ItemsSource=list;count.Text=list.Count+" of "+rows.Count+" shown";updatingFilters=false;};
// The final direct call fills the table before any selection is restored.
search.TextChanged+=(_,__)=>filter();source.SelectionChanged+=(_,__)=>filter();brand.SelectionChanged+=(_,__)=>filter();tags.SelectionChanged+=(_,__)=>filter();availability.SelectionChanged+=(_,__)=>filter();favourites.Click+=(_,__)=>filter();filter();
// The remembered row is selected only if it survived the filter; selecting it raises
// SelectionChanged, which loads the details pane.
if(selected!=null&&table.ItemsSource.Cast<Dictionary<string,object>>().Contains(selected))table.SelectedItem=selected;
// Waits on an empty dispatcher job at Input priority, so the method completes only after queued
// work of higher priority has been processed.
await Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.Input);}
}
