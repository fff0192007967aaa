/*
 * Renders the game settings view and an editor for one selected settings file, where edits are
 * kept as Garage drafts until applied to the game. The editor flushes pending drafts, fetches the
 * file's values and drops the response if a newer load, generation, settings request or screen
 * change happened during the await. Its buttons save drafts, apply them under a backup operation,
 * discard them, or restore the last backup and reload.
 */
using System.Windows.Controls;
using System;
using System.Threading.Tasks;

public partial class Garage {
    private sealed partial class SettingsScreen {
        public async Task RenderSettings() {
            await owner.FlushSettingsDrafts();
            await owner.GameSettings(parent);
        }
        /// <summary>
        /// This is an async void event handler, so load's exceptions are caught here and passed to
        /// owner.Error rather than escaping the handler.
        /// </summary>
        public async void FileChanged(object sender, SelectionChangedEventArgs e) {
            try { await load(); }
            catch (Exception ex) { owner.Error(ex); }
        }
        public async Task RenderSettingEditor() {
            // Each call increments loading, and request keeps this call's number so later checks
            // can tell whether a newer load has started.
            int request = ++loading;
            string name = Convert.ToString(Selected(files).Value); if (name == "") return;
            await owner.FlushSettingsDrafts();
            var page = await owner.Call("settings/editor", D("file", name));
            // For example, if file A and then file B are picked, A's response returns with request
            // 1 while loading is 2 and is dropped.
            if (request != loading || mine != owner.generation || section != owner.settingsRequest || owner.current != "Settings") return;
            body.Children.Clear();
            var panel = owner.Card(body, Selected(files).Label);
            var draft = Obj(Val(page, "values"));
            var feedback = owner.Text(B(page, "saved_draft")?"Saved in Garage · not applied to game":"Showing the settings currently saved by EVO",13,false); feedback.Foreground=owner.Brush("Dim"); panel.Children.Add(feedback);
            // Save callbacks check active so a replaced editor's feedback text is not overwritten.
            Func<bool> active=()=>mine==owner.generation && section==owner.settingsRequest && request==loading;
            Action save=()=>{ feedback.Text="Saving edits in Garage…"; owner.QueueSettingsDraft(name, draft, () => { if (active()) feedback.Text="Saved in Garage · not applied to game"; }); };
            owner.RenderFields(panel, draft, save);
            owner.driveAction.Children.Clear(); var actions=owner.Bar(owner.driveAction);
            actions.Children.Add(owner.Btn("Save edits",async()=>{ owner.QueueSettingsDraft(name, draft, () => { }); await owner.FlushSettingsDrafts(); feedback.Text="Saved in Garage · not applied to game"; }, false));
            // Apply is disabled when d reports game_running at render time.
            var apply=owner.Btn("Apply to game",async()=>{ await owner.BackupOperation(async()=>{ await owner.FlushSettingsDrafts(); await owner.Call("settings/editor/apply", D("file", name, "values", draft)); feedback.Text="Applied to game · backup saved"; owner.status.Text="Game settings saved"; }); }, true); apply.IsEnabled=!B(d,"game_running"); actions.Children.Add(apply);
            actions.Children.Add(owner.Btn("Discard saved edits",async()=>{ await owner.FlushSettingsDrafts(); await owner.Call("settings/draft/discard", D("file", name)); await load(); }, false));
            // The draft is discarded after restoring, so the reload shows the restored values
            // rather than the old edits.
            actions.Children.Add(owner.Btn("Restore last backup",async()=>{ await owner.FlushSettingsDrafts(); await owner.Call("settings/restore", D("file", name)); await owner.Call("settings/draft/discard", D("file", name)); await load(); }, false));
            if (B(d,"game_running")) panel.Children.Add(owner.Text("EVO is running. Save edits now, then close EVO and refresh to apply them.",13,false));
        }
    }
}
