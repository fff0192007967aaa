/*
 * Builds the right-hand detail panel for a settings preset. It shows a create form when no row is
 * given, only the error text for rows that carry one, and otherwise an editor with category
 * checkboxes and action buttons. Save, update and apply flush pending settings drafts before
 * calling the backend. They then store the preset id as selected and navigate to the presets page.
 * PresetSelected feeds table selections into this flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows; using System.Windows.Controls;

public partial class Garage : Window {
  private sealed partial class SettingsPresetsState {
    /// <summary>
    /// Rows whose kind is "Recovery" get restricted actions further down.
    /// </summary>
    public void ShowPreset(Dictionary<string,object> row) {right.Children.Clear();var card=owner.Card(right,row==null?"Create a preset":S(row,"name","")); var id=row==null?"":S(row,"id","");var recovery=row!=null && S(row,"kind","")=="Recovery";
      // An error row returns here, so it has no fields or buttons.
      if(row!=null && S(row,"error","")!=""){card.Children.Add(owner.Text(S(row,"error",""),14));return;}
      var name=owner.Input("Preset name",row==null?"":S(row,"name",""));owner.Field(card,"Preset name",name,360);if(row!=null)card.Children.Add(owner.Text("Last saved: "+S(row,"updated",""),13));
      // Holds the category ids already saved in this preset. It is empty for a new preset.
      var available=row==null?new HashSet<string>():new HashSet<string>(Arr(row,"group_ids").Select(x=>Convert.ToString(x)));
      // A new preset starts with only "video" checked. An existing one checks exactly its saved
      // categories and marks the others "not saved yet".
      var checks=new Dictionary<string,CheckBox>();foreach(var category in Rows(data,"categories")){string cid=S(category,"id","");var box=owner.Check(S(category,"label","")+(row!=null && !available.Contains(cid)?" · not saved yet":""),row==null?cid=="video":available.Contains(cid));card.Children.Add(box);checks[cid]=box;var desc=owner.Text(S(category,"description",""),13,false);desc.Foreground=owner.Brush("Dim");desc.TextWrapping=System.Windows.TextWrapping.Wrap;desc.Margin=new Thickness(24,0,0,14);card.Children.Add(desc);}
      // Re-reads the checkboxes on each call, so every handler sees the current ticks.
      Func<string[]> chosen=()=>checks.Where(c=>c.Value.IsChecked==true).Select(c=>c.Key).ToArray();
      var note=owner.Text(row==null?"Only checked categories will be saved.":recovery?"This recovery copy contains the values replaced by an earlier apply.":"Update changes only the checked categories in this preset. Apply changes only the checked categories in EVO.",13);note.TextWrapping=System.Windows.TextWrapping.Wrap;card.Children.Add(note);
      var bar=owner.Bar(card);bar.Children.Add(owner.Btn("Save as new",async()=>{await owner.FlushSettingsDrafts();var result=await owner.Call("settings/presets/save",D("name",name.Text,"categories",chosen()));owner.selectedSettingsPreset=S(result,"id","");await owner.Navigate("Settings presets");owner.status.Text="New settings preset saved";},row==null));
      // The create form only offers Save as new.
      if(row==null)return;
      // Recovery copies cannot be updated. Apply throws before any flush or call if nothing is
      // checked or a checked category is missing from the preset.
      var update=owner.Btn("Update selected categories",async()=>{await owner.FlushSettingsDrafts();await owner.Call("settings/presets/save",D("id",id,"name",name.Text,"categories",chosen()));owner.selectedSettingsPreset=id;await owner.Navigate("Settings presets");owner.status.Text="Selected preset categories saved";},false);update.IsEnabled=!recovery;bar.Children.Add(update);var apply=owner.Btn("Apply selected categories",async()=>{var selected=chosen();if(selected.Length==0 || selected.Any(c=>!available.Contains(c))) throw new InvalidOperationException("Choose categories already saved in this preset, or update it first.");await owner.FlushSettingsDrafts();Dictionary<string,object> result=null;
        // Runs the apply call inside BackupOperation. The result is captured for the status line.
        await owner.BackupOperation(async()=>{owner.status.Text="Applying selected settings…";result=await owner.Call("settings/presets/apply",D("id",id,"categories",selected));});
        // Re-reads config to pick up a changed ui_theme and clears driveData. The reported change
        // count falls back to 0.
        var current=await owner.Call("config",null);owner.ApplyColourScheme(S(Obj(Val(current,"values",null)),"ui_theme",""));owner.driveData=null;owner.selectedSettingsPreset=id;await owner.Navigate("Settings presets");owner.status.Text="Applied selected categories · "+N(result,"changed",0)+" changes · recovery copy saved";},true);bar.Children.Add(apply);
      // Recovery copies get no upload button.
      if(!recovery)bar.Children.Add(owner.Btn("Upload checked categories",async()=>{await owner.Call("account/presets/upload",D("id",id,"categories",chosen()));owner.status.Text="Selected categories uploaded to your private cloud presets";},false));
      // Keeps Apply enabled only under the same rule its handler enforces. The rule is re-checked
      // on every checkbox click and once at build time.
      Action enabled=()=>apply.IsEnabled=chosen().Length>0&&chosen().All(available.Contains);foreach(var c in checks.Values)c.Click+=(s,e)=>enabled();enabled();
      bar.Children.Add(owner.Btn("Delete preset",new PresetDeletion{state=this,row=row,id=id}.Delete,false));
    }
    /// <summary>
    /// With no selection, the stored id becomes empty and null is passed on.
    /// </summary>
    public void PresetSelected(object s,SelectionChangedEventArgs e){var row=table.SelectedItem as Dictionary<string,object>;owner.selectedSettingsPreset=row==null?"":S(row,"id","");show(row);}
  }
}
