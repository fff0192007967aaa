/*
 * Builds the installed-content page, which lists cars and tracks from the backend library in a
 * searchable table and offers package actions in a toolbar menu. ContentPage loads the rows and
 * wires the search box to Filter. Actions that need a selected row stay disabled until the table
 * has a selection. ExportContent asks for a target file and passes it to the backend export call.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Runtime.InteropServices; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Threading; using Forms=System.Windows.Forms;
public partial class Garage : Window {
async Task ContentPage(int mine, WrapPanel tools) {
 Dictionary<string,object> d=await Call("content/library", null);
 // If another page load began while the library call was pending, generation has moved on, so this
 // stale result is dropped instead of being drawn onto the newer page.
 if (mine!=generation) return;
 // A caller may pass in an existing toolbar; otherwise a new one is made for this page.
 var bar=tools??Bar(page);
 // Cars come before tracks, and this combined list stays the full source that every search filters
 // from, so clearing the search restores all rows.
 var rows=Rows(d,"cars").Concat(Rows(d,"tracks")).ToList(); var search=Input("Search installed content", ""); page.Children.Add(search); var table=Table(page,rows,new string[]{"label","kind","size_mb","path"});
 search.TextChanged += delegate { Filter(table,rows,Convert.ToString(search.Text)); };
 // Each action reads the table selection when it is clicked. Export falls back to the package name
 // as the file label when the row has no label. Removal runs only after the player confirms.
 var selectedActions=new[]{ MenuAction("Show file", delegate { var item=table.SelectedItem as Dictionary<string,object>; if(item!=null) { return Call("folder/open", D("path", Convert.ToString(item["path"]))); } return Task.FromResult(0); }), MenuAction("Export ZIP", delegate { var item=table.SelectedItem as Dictionary<string,object>; if(item!=null) { return ExportContent(Convert.ToString(item["kind"]), Convert.ToString(item["name"]), Convert.ToString(Val(item,"label",null)??item["name"])); } return Task.FromResult(0); }), MenuAction("Remove package", async delegate { var item=table.SelectedItem as Dictionary<string,object>;  if(item==null){ return;} if (MessageBox.Show(this,"Remove "+S(item,"label","")+"?", "Remove installed mod", MessageBoxButton.YesNo, MessageBoxImage.Question)==MessageBoxResult.Yes) await Act("content/remove", D("kind",S(item,"kind",""),"name",S(item,"name","")),"Content removed",true); })};
 // These start disabled because nothing is selected when the table first appears.
 foreach (MenuItem menuItem in selectedActions) menuItem.IsEnabled=false;
 table.SelectionChanged += delegate { bool s=table.SelectedItem!=null; foreach(MenuItem a in selectedActions) a.IsEnabled=s; };
 // The two always-available commands come first, followed by the same selection-dependent items,
 // so their enabled state follows the table.
 bar.Children.Add(MenuButton("Manage packages", new[]{ MenuAction("Rescan installed content", async delegate { await Act("content/refresh", null, "Content refreshed", true); }), MenuAction("Open mods folder", delegate { return Call("content/folder", null); }) }.Concat(selectedActions).ToArray()));
}
/// <summary>Shows the rows whose serialized JSON holds the text, ignoring case; empty text shows all.</summary>
void Filter(DataGrid table, List<Dictionary<string,object>> rows, string text) { table.ItemsSource=rows.Where(x=>json.Serialize(x).IndexOf(text,StringComparison.OrdinalIgnoreCase)>=0).ToList(); }
/// <summary>Packs one installed car or track into a ZIP file the player chooses.</summary>
async Task ExportContent(string kind, string name, string label) {
 // The suggested file name is the label plus ".zip", for example "Track A.zip".
 var dialog=new Microsoft.Win32.SaveFileDialog{Title="Export "+label, Filter="ZIP archive|*.zip", FileName=label+".zip"};
 // Cancelling the dialog returns without calling the backend.
 if (dialog.ShowDialog(this)==true) await Act("content/export", D("kind",kind,"name",name,"path",dialog.FileName), "Content exported", false);
}
}
