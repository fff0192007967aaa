/*
 * Sends pending settings drafts and changed drive preferences to the backend. SaveSettingsDrafts
 * stops the draft timer, runs the flush and reports any failure in the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class Garage
{
    async void SaveSettingsDrafts()
    {
        settingsDraftTimer.Stop();
        try
        {
            await FlushSettingsDrafts();
        }
        catch (Exception ex)
        {
            // An async void method has no caller to receive errors, so failures are shown here.
            status.Text = "Edits are not saved: " + ex.Message;
        }
    }

    async Task PersistSettingsDrafts()
    {
        while (settingsDrafts.Count > 0)
        {
            var draft = settingsDrafts.First();
            await Call("settings/draft/save", D("file", draft.Key, "values", json.Deserialize<Dictionary<string, object>>(draft.Value)));
            string saved;
            // Removed only if unchanged during the save. A newer edit stays and is sent on the
            // next pass.
            if (settingsDrafts.TryGetValue(draft.Key, out saved) && saved == draft.Value) settingsDrafts.Remove(draft.Key);
        }
        if (DrivePreferencesDirty())
        {
            string pickJson = json.Serialize(pick);
            await Call("drive/preferences", D("pick", json.Deserialize<Dictionary<string, object>>(pickJson)));
            savedDrivePreferences = pickJson;
        }
        if (settingsDraftSaved != null) settingsDraftSaved();
    }
}
