/*
 * Builds the Backup & Restore page from one "backups" call, with a form for creating snapshots and
 * a searchable list of saved backups. Picking a backup fills a details pane and loads its contents
 * in the background, and a restore needs a preview first, since the preview's plan supplies the
 * token sent with the restore. Work that ends in a reload goes through BackupOperation and then
 * Navigate, which rebuilds the page. The selectedBackup field carries the backup to select across
 * that rebuild, and the generation and request counters drop results that arrive after the user
 * has moved on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window
{
    /// <summary>
    /// Navigating to the same page rebuilds it from a fresh "backups" call, so this doubles as the
    /// Refresh action.
    /// </summary>
    async Task RefreshBackups(){
        await Navigate("Backup & Restore");
    }

    async Task BackupsPage(int mine)
    {
        var data=await Call("backups", null);
        // A newer navigation has begun while the call was pending, so this build is dropped and
        // never draws over the newer page.
        if(mine!=generation)return;
        LibraryText(page,"Backup & Restore",26,true);
        LibraryText(page,"Keep named snapshots of your settings and libraries. Preview individual files, restore selected categories or return to the automatic safety backup.",13);
        foreach(var warning in Arr(data,"warnings"))LibraryText(page,Convert.ToString(warning),12);
        var actions=Bar(page);
        actions.Children.Add(Btn("Refresh",RefreshBackups));
        actions.Children.Add(Btn("Open backup folder",async delegate{await Call("open",D(new object[]{"target","backups"}));}));
        actions.Children.Add(Btn("Import backup ZIP",ImportBackup));
        var categories=Rows(data,"categories");
        var builder=Section(page,"Create a backup");
        var form=(StackPanel)builder.Content;
        var name=Input("Backup name","Garage backup · "+DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        Field(form,"Name",name,430);
        var categoryPanel=Bar(form);
        var checks=new Dictionary<string,CheckBox>();
        foreach(var category in categories)
        {
            var id=S(category,"id"); var panel=new StackPanel{Width=365,Margin=new Thickness(0,0,18,12)};
            // A category starts checked only if it holds files; one with a count of 0 is also
            // disabled below, so it can never be ticked.
            var check=Check(S(category,"label"),N(category,"count")>0);
            check.IsEnabled=N(category,"count")>0; checks[id]=check;
            panel.Children.Add(check);
            LibraryText(panel,S(category,"description"),12);
            LibraryText(panel,S(category,"count")+" files · "+BackupSize(N(category,"bytes")),12).Foreground=Brush("Dim");
            categoryPanel.Children.Add(panel);
        }
        var selectors=Bar(form);
        selectors.Children.Add(Btn("Create backup",async delegate{
            // Category ids are read when the button is clicked, not when the page is built.
            var selected=checks.Where(x=>x.Value.IsChecked==true).Select(x=>x.Key).ToArray();
            await BackupOperation(async delegate{
                await Call("backups/create",D(new object[]{"name",name.Text,"categories",selected}));
                await Navigate("Backup & Restore");
            });
        },true));
        // Disabled boxes are skipped, so empty categories stay unselected.
        selectors.Children.Add(Btn("Select all",async delegate{foreach(var check in checks.Values)if(check.IsEnabled)check.IsChecked=true;}));
        selectors.Children.Add(Btn("Clear selection",async delegate{foreach(var check in checks.Values)check.IsChecked=false;}));
        LibraryText(form,"Save changes in their respective pages first. Close EVO before creating or restoring a backup. Stop hosted servers and the challenge hub before restoring, or before backing up their data.",12);
        LibraryText(form,"Includes supported configuration and library files. Installed mod packages, modified car physics, executables, replays and caches are excluded. ZIP exports can contain saved passwords and private hub keys.",12).Foreground=Brush("Dim");

        var rows=Rows(data,"items");
        // Created is in Unix seconds: for example, 86400 becomes 1970-01-02 00:00 UTC, which is
        // then shown in local time.
        foreach(var row in rows)row["when"]=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(N(row,"created")).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        foreach(var row in rows)row["size"]=BackupSize(N(row,"bytes"));
        LibraryText(page,"Saved backups",20,true); var search=Input("Search backups");page.Children.Add(search);
        var leftPanel=new StackPanel(); var right=new StackPanel(); page.Children.Add(Split(leftPanel,right,470));
        var list=Table(leftPanel,rows,new[]{"name","when","kind"});
        list.Columns[0].Header="Backup";list.Columns[0].Width=new DataGridLength(2,DataGridLengthUnitType.Star);list.Columns[1].Header="Created";list.Columns[2].Header="Type";
        LibraryText(leftPanel,rows.Count==0?"No backups yet. Choose categories above and create your first snapshot.":rows.Count+" backups",12);
        // The filtered list replaces ItemsSource while rows keeps every backup. An empty search
        // matches all rows because IndexOf of an empty string returns 0, and the count label below
        // is not updated.
        search.TextChanged+=delegate{list.ItemsSource=rows.Where(r=>S(r,"name").IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0).ToList();};
        // Each call to show increments this counter, and its async callbacks compare their own
        // copy to drop results meant for an earlier selection.
        int request=0;
        Action show=delegate {
            // The right pane is rebuilt from scratch for each selection, and with nothing selected
            // it is left empty.
            int current=++request;var selected=list.SelectedItem as Dictionary<string,object>;right.Children.Clear();if(selected==null)return;
            var detail=(StackPanel)Section(right,"Backup details").Content;LibraryText(detail,S(selected,"name"),22,true);
            foreach(var item in new[]{S(selected,"when"),S(selected,"size"),S(selected,"kind")=="safety"?"Automatic safety backup":"Manual backup"}) LibraryText(detail,item,12).Foreground=Brush("Dim");
            Dictionary<string,object> plan=null;
            var groups=new Dictionary<string,CheckBox>();
            // Groups fill in only when the background preview arrives, so before that this returns
            // an empty array.
            Func<string[]> selectedGroups=()=>groups.Where(x=>x.Value.IsChecked==true).Select(x=>x.Key).ToArray();
            var summary=LibraryText(detail,"",12);
            var files=new StackPanel();
            Button restore=null;
            restore=Btn("Restore selected files…",async delegate{
                if(plan==null)return;
                // The summary text comes from the latest preview, so the dialog repeats the file
                // count the user saw.
                var message="Restore ‘"+S(selected,"name")+"’?\n\n"+summary.Text+"\n\nGarage will create a safety backup first, then reload the restored settings. Files outside these categories are kept.";
                if(MessageBox.Show(this,message,"Restore backup",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
                await BackupOperation(async delegate{
                    status.Text="Creating safety backup and restoring…";
                    var result=await Call("backups/restore",D(new object[]{"id",S(selected,"id"),"categories",selectedGroups(),"token",S(plan,"token")}));
                    // Zero changed files means nothing was written, so no reload is needed. The
                    // plan is dropped, so Restore does nothing until another preview (the button
                    // itself is enabled again when this handler ends).
                    if(N(result,"changed")==0){summary.Text="Selected files already match this backup.";restore.IsEnabled=false;plan=null;return;}
                    // Selecting the safety backup's id makes the rebuilt page open on it, ready
                    // for an undo.
                    selectedBackup=S(result,"safety_id");
                    // Data and drafts held in memory are cleared so that nothing from before the
                    // restore outlives it.
                    driveData=null;
                    pick.Clear();
                    driveAssistDraft.Clear();
                    driveGearingDraft.Clear();
                    try{
                        // The bridge is replaced with a new instance, and the "hello" call runs
                        // before the colour scheme and the page are loaded again.
                        bridge.Dispose();
                        bridge=new Bridge();
                        await Call("hello",null);
                        ApplyColourScheme(SavedColourScheme());
                        await Navigate("Backup & Restore");
                        status.Text="Restored "+S(result,"changed")+" files. The selected safety backup can undo this restore.";
                    }catch(Exception e){throw new InvalidOperationException("Files were restored. Reopen Garage to reload its settings. "+e.Message);}
                });
            },true);
            // Restore stays disabled until a preview returns a plan with at least one file.
            restore.IsEnabled=false;
            var buttons=Bar(detail);
            buttons.Children.Add(Btn("Preview restore",async delegate{
                plan=await Call("backups/plan",D(new object[]{"id",S(selected,"id"),"categories",selectedGroups()}));
                // The plan is still assigned first, but a stale preview makes no change to this
                // pane.
                if(current!=request)return;
                files.Children.Clear();
                if(N(plan,"count")==0)summary.Text="Selected files already match this backup.";
                else{summary.Text=S(plan,"count")+" files will be restored.";foreach(var file in Rows(plan,"files"))LibraryText(files,S(file,"path")+" · "+S(file,"status"),11);}
                restore.IsEnabled=N(plan,"count")>0;
            }));
            buttons.Children.Add(restore);
            // SaveFile returns null on cancel, so no export call is made.
            buttons.Children.Add(Btn("Export ZIP…",async delegate{var path=SaveFile("Export Garage backup","EVO Garage backup ZIP|*.zip",S(selected,"name")+".zip");if(path!=null)await Call("backups/export",D(new object[]{"id",S(selected,"id"),"path",path}));}));
            detail.Children.Add(files);
            var rename=(StackPanel)Section(right,"Rename").Content;
            var nameInput=Input("Backup name",S(selected,"name"));rename.Children.Add(nameInput);nameInput.Width=360;rename.Children.Add(Btn("Save name",async delegate{await Call("backups/rename",D(new object[]{"id",S(selected,"id"),"name",nameInput.Text}));await Navigate("Backup & Restore");}));
            // Only manual backups get a Delete button.
            if(S(selected,"kind")!="safety")rename.Children.Add(Btn("Delete backup",async delegate{if(MessageBox.Show(this,"Delete this backup? This cannot be undone.","Delete backup",MessageBoxButton.YesNo,MessageBoxImage.Warning)==MessageBoxResult.Yes)await Call("backups/delete",D(new object[]{"id",S(selected,"id")}));await Navigate("Backup & Restore");}));
            // The call is not awaited, and the continuation runs on the UI context so it can add
            // controls. A faulted call or a newer selection leaves the contents section out.
            Call("backups/preview",D(new object[]{"id",S(selected,"id")})).ContinueWith(previewTask=>{if(current!=request||previewTask.IsFaulted)return;var preview=previewTask.Result;var box=(StackPanel)Section(right,"Backup contents").Content;
            foreach(var warning in Arr(preview,"warnings"))LibraryText(box,Convert.ToString(warning),12);
            // Every group starts checked and is keyed by its id, which is what selectedGroups
            // sends.
            foreach(var group in Rows(preview,"groups")){var groupCheck=Check(S(group,"label")+": "+S(group,"count")+" files, "+BackupSize(N(group,"bytes")),true);groups[S(group,"id")]=groupCheck;box.Children.Add(groupCheck);}
            LibraryText(box,"Restore may change server profiles, selected crew names, configuration and library equipment. It does not restore installed mod packages, modified car physics, executables, replays or caches. After restore, close GRACE and rebuild crew contents in GARAGE if needed. Garage will verify every file against a safety backup before writing anything and keep the automatic safety backup for one-click undo.",12).Foreground=Brush("Dim");
            },TaskScheduler.FromCurrentSynchronizationContext());
        };
        // Setting SelectedItem raises SelectionChanged, which runs show. It prefers selectedBackup
        // and falls back to the first row. With no rows the selection does not change, so show is
        // called directly.
        list.SelectionChanged+=delegate{show();};list.SelectedItem=rows.FirstOrDefault(r=>S(r,"id")==selectedBackup)??rows.FirstOrDefault();if(rows.Count==0)show();
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled.
    /// </summary>
    string SaveFile(string title,string filter,string name){var dialog=new Microsoft.Win32.SaveFileDialog{Title=title,Filter=filter,FileName=name};return dialog.ShowDialog(this)==true?dialog.FileName:null;}

    async Task ImportBackup(){
        var path=OpenFile("EVO Garage backup ZIP|*.zip",false);
        if(path==null)return;
        await BackupOperation(async delegate{
            status.Text="Checking and importing backup…";
            var response=await Call("backups/import",D(new object[]{"path",path}));
            // The imported backup's id is stored so that the rebuilt page selects it.
            selectedBackup=S(response,"id");await Navigate("Backup & Restore");status.Text="Backup imported. Preview it before restoring.";
        });
    }
}
