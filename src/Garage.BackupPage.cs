/*
 * Builds and drives the Backup & Restore page: filtering the backup list, creating a backup, and
 * previewing, exporting, deleting or restoring the selected archive through the owner's backend
 * calls. The list's selection runs show, which rebuilds the right-hand panel for the chosen row.
 * Restore works in two steps: a preview fetches a plan of file actions, and only then is the
 * restore button enabled, sending that same plan. A shared request counter and the owner's
 * generation check keep late async replies from overwriting newer state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.CompilerServices;

public partial class Garage : Window {
    private sealed class BackupPage {
        public Dictionary<string, object> data;
        public List<Dictionary<string, object>> categories;
        public TextBox name;
        public Dictionary<string, CheckBox> checks;
        public List<Dictionary<string, object>> rows;
        public TextBox search;
        public StackPanel right;
        public DataGrid list;
        /// <summary>
        /// Raised by Show, by each preview and by each restore checkbox click; a preview reply is
        /// applied only if the counter still holds the value it had when that preview started.
        /// </summary>
        public int request;
        public Action show;
        public Garage owner;
        /// <summary>
        /// Compared with owner.generation after awaits; once they differ, the owner's page state
        /// has moved on and late results are dropped.
        /// </summary>
        public int mine;

        public Task OpenFolder(){ owner.OpenPath(S(data, "folder", "")); return Task.FromResult(0); }
        /// <summary>
        /// Disabled checkboxes stay as they are, so unavailable categories are never selected.
        /// </summary>
        public async Task SelectAll(){ foreach(var cb in checks.Values) if(cb.IsEnabled) cb.IsChecked=true; }
        public async Task SelectNone(){ foreach(var cb in checks.Values) cb.IsChecked=false; }
        /// <summary>
        /// Records the new archive's id as the owner's selected backup before navigating back to
        /// this page.
        /// </summary>
        public async Task CreateBackup(string[] selected){ owner.status.Text="Creating backup…"; var created=await owner.Call("backups/create",D("name",name.Text,"categories",selected)); owner.selectedBackup=S(created,"id",""); await owner.Navigate("Backup & Restore"); owner.status.Text="Backup created"; }
        public void Filter(object s, TextChangedEventArgs e){
            var selected=list.SelectedItem;
            // The name, kind and categories are joined with spaces and searched
            // case-insensitively, so "save" matches a row whose kind is "Saves". An empty search
            // matches every row, because IndexOf of an empty string returns 0.
            var filtered=rows.Where(x=>(S(x,"name","")+" "+S(x,"kind","")+" "+S(x,"categories","")).IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0).ToList();
            list.ItemsSource=filtered;
            // Keeps the previous selection if it survived the filter; otherwise picks the first
            // match, or null when nothing matches.
            list.SelectedItem=filtered.Contains(selected as Dictionary<string,object>)?selected:filtered.FirstOrDefault();
        }
        public void BackupChanged(object s, SelectionChangedEventArgs e){ show(); }
        public void Show(){
            // Invalidates any preview still running for the previously shown backup.
            request++;
            right.Children.Clear();
            var row=list.SelectedItem as Dictionary<string,object>;
            if(row==null){ owner.LibraryText(right,"Select a backup to preview or export.",13,false); return; }
            owner.selectedBackup=S(row,"id","");
            var card=owner.Card(right,S(row,"name",""));
            owner.LibraryText(card,S(row,"when","")+" · "+S(row,"files","")+" files · "+S(row,"size",""),12,false);
            var actions=owner.Bar(card); actions.Children.Add(owner.Btn("Export ZIP",async()=>{var path=owner.OpenFile("EVO Garage backup ZIP|*.zip",true);if(path!=null)await owner.Act("backups/export",D("id",S(row,"id",""),"path",path),"Backup exported",false);},false));
            actions.Children.Add(owner.Btn("Delete backup",async()=>{if(MessageBox.Show(owner,"Delete ‘"+S(row,"name","")+"’? This removes only this archive.","Delete backup",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes){await owner.Act("backups/delete",D("id",S(row,"id","")),"Backup deleted",false);if(mine==owner.generation)await owner.Navigate("Backup & Restore");}},false));
            // An archive that reports an error gets no restore controls, only the message; export
            // and delete remain.
            if(S(row,"error","")!="")owner.LibraryText(card,"This archive cannot be restored: "+S(row,"error",""),13,false);
            else {
                owner.LibraryText(card,"Choose categories to restore",15,true);
                var restoreChecks=new Dictionary<string,CheckBox>();
                // Each group id must equal some category's backup_key, or First throws.
                foreach(var groupItem in Arr(row,"group_ids")){ var id=Convert.ToString(groupItem); var category=categories.First(x=>S(x,"backup_key","")==id); var cb=owner.Check(S(category,"label",""),true); restoreChecks[id]=cb; card.Children.Add(cb); }
                var summary=owner.LibraryText(card,"Preview the selected categories to review file changes.",12,false);
                // Reads the checkboxes at call time, so the preview and the restore each send the
                // ticks as they stand at that moment.
                var previewArea=new StackPanel(); card.Children.Add(previewArea); Dictionary<string,object> plan=null; Button restore=null; Func<object[]> selectedGroups=()=>restoreChecks.Where(x=>x.Value.IsChecked==true).Select(x=>(object)x.Key).ToArray();
                // Summary example: items Replace, Create, Unchanged give "1 replace · 1 create · 0
                // remove · 1 unchanged". Restore is enabled only when at least one item is not
                // Unchanged.
                var previewActions=owner.Bar(card); previewActions.Children.Add(owner.Btn("Preview restore",async()=>{ var current=++request; plan=null; restore.IsEnabled=false; summary.Text="Checking archive and comparing files…"; var next=await owner.Call("backups/preview",D("id",S(row,"id",""),"categories",selectedGroups())); if(mine==owner.generation && current==request){ plan=next; var items=Rows(plan,"items"); previewArea.Children.Clear(); summary.Text=items.Count(x=>S(x,"action","")=="Replace")+" replace · "+items.Count(x=>S(x,"action","")=="Create")+" create · "+items.Count(x=>S(x,"action","")=="Remove")+" remove · "+items.Count(x=>S(x,"action","")=="Unchanged")+" unchanged"; var table=owner.Table(previewArea,items,"action","relative"); table.Columns[0].Header="Action"; table.Columns[0].Width=new DataGridLength(90); table.Columns[1].Header="File"; table.SelectionChanged+=(sender,args)=>{var selected=table.SelectedItem as Dictionary<string,object>; table.ToolTip=selected==null?null:S(selected,"target","");}; restore.IsEnabled=items.Any(x=>S(x,"action","")!="Unchanged"); }},false));
                // Sends the plan from the last accepted preview together with the categories
                // ticked now.
                restore=owner.Btn("Restore selected categories",async()=>{var selected=selectedGroups();if(selected.Length==0){MessageBox.Show(owner,"Select at least one restore category.","No categories selected",MessageBoxButton.OK,MessageBoxImage.Warning);return;}if(MessageBox.Show(owner,"Create a safety backup and restore "+selected.Length+" categories for "+S(row,"source",S(row,"game","the selected game"))+"?","Restore backup",MessageBoxButton.YesNo,MessageBoxImage.Warning)==MessageBoxResult.Yes){owner.status.Text="Creating safety backup and restoring";var result=await owner.Call("backups/restore",D("id",S(row,"id",""),"categories",selected,"plan",plan));await owner.Navigate("Backup & Restore");owner.status.Text="Restored "+(Num(result,"restored_files",0))+" files";}},true); restore.IsEnabled=false;
                previewActions.Children.Add(restore);
                // Any tick change discards the plan and disables restore until a new preview runs.
                foreach(var cb in restoreChecks.Values){ cb.Click+=delegate{request++;plan=null;restore.IsEnabled=false;previewArea.Children.Clear();summary.Text="Selection changed. Preview again before restoring.";}; }
                owner.LibraryText(card,"Restores merge the archived files into their supported folders. Extra files are kept. A safety backup may remove files that the preceding restore created.",12,false);
            }
        }
    }
}
