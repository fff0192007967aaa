using System.Windows.Controls;
using System;
using System.Threading.Tasks;

public partial class Garage {
    private sealed partial class SettingsScreen {
        public async Task RenderSettings() {
            await bridge.FlushSettingsDrafts();
            await bridge.GameSettings(parent);
        }
        public async void FileChanged(object sender, SelectionChangedEventArgs e) {
            try { await load(); }
            catch (Exception ex) { bridge.Error(ex); }
        }
        public async Task RenderSettingEditor() {
            // Each call takes a new request number, so any earlier load still awaiting its page is
            // dropped; an empty selection returns after this and still cancels it.
            int request = ++loading;
            string name = Convert.ToString(Selected(files).Value); if (name == "") return;
            // Pending edits are written first so the page includes them.
            await bridge.FlushSettingsDrafts();
            var page = await bridge.Call("settings/editor", D("file", name));
            // A reply that arrives after another file, section or screen was chosen is ignored
            // rather than drawn over the newer view.
            if (request != loading || mine != bridge.generation || section != bridge.settingsRequest || bridge.current != "Settings") return;
            body.Children.Clear();
            var panel = bridge.Card(body, Selected(files).Label);
            var draft = Obj(Val(page, "values"));
            var feedback = bridge.Text(B(page, "saved_draft")?"Saved in Garage · not applied to game":"Showing the settings currently saved by EVO",13,false); feedback.Foreground=bridge.Brush("Dim"); panel.Children.Add(feedback);
            // Late draft-save callbacks check this so they never change the feedback of a newer
            // editor.
            Func<bool> active=()=>mine==bridge.generation && section==bridge.settingsRequest && request==loading;
            Action save=()=>{ feedback.Text="Saving edits in Garage…"; bridge.QueueSettingsDraft(name, draft, () => { if (active()) feedback.Text="Saved in Garage · not applied to game"; }); };
            bridge.RenderFields(panel, draft, save);
            bridge.driveAction.Children.Clear(); var actions=bridge.Bar(bridge.driveAction);
            actions.Children.Add(bridge.Btn("Save edits",async()=>{ bridge.QueueSettingsDraft(name, draft, () => { }); await bridge.FlushSettingsDrafts(); feedback.Text="Saved in Garage · not applied to game"; }, false));
            var apply=bridge.Btn("Apply to game",async()=>{ await bridge.BackupOperation(async()=>{ await bridge.FlushSettingsDrafts(); await bridge.Call("settings/editor/apply", D("file", name, "values", draft)); feedback.Text="Applied to game · backup saved"; bridge.status.Text="Game settings saved"; }); }, true); apply.IsEnabled=!B(d,"game_running"); actions.Children.Add(apply);
            actions.Children.Add(bridge.Btn("Discard saved edits",async()=>{ await bridge.FlushSettingsDrafts(); await bridge.Call("settings/draft/discard", D("file", name)); await load(); }, false));
            // The draft is discarded after the restore so the reload shows the restored values.
            actions.Children.Add(bridge.Btn("Restore last backup",async()=>{ await bridge.FlushSettingsDrafts(); await bridge.Call("settings/restore", D("file", name)); await bridge.Call("settings/draft/discard", D("file", name)); await load(); }, false));
            if (B(d,"game_running")) panel.Children.Add(bridge.Text("EVO is running. Save edits now, then close EVO and refresh to apply them.",13,false));
        }
    }
}
