/*
 * Writes pending settings edits to the backend. Each queued draft file is sent in turn, then the
 * drive pick if it changed, and then the optional saved callback runs.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

public partial class Garage : Window
{
    /// <summary>
    /// Stops the autosave timer first; because this is async void, failures are caught here and
    /// shown in status instead of escaping.
    /// </summary>
    private async void FlushEditsSafely()
    {
        settingsDraftTimer.Stop();
        try
        {
            await FlushSettingsDrafts();
        }
        catch (Exception ex)
        {
            status.Text = "Edits are not saved: " + ex.Message;
        }
    }
    private async Task FlushSettingsDrafts()
    {
        while (settingsDrafts.Count > 0)
        {
            KeyValuePair<string, string> first = settingsDrafts.First();
            await Call("settings/draft/save", D("file", first.Key, "values", json.Deserialize<Dictionary<string, object>>(first.Value)));
            string latest;
            // The draft is removed only if it was not edited during the await; a newer value stays
            // queued, and the loop sends it next.
            if (settingsDrafts.TryGetValue(first.Key, out latest) && latest == first.Value)
                settingsDrafts.Remove(first.Key);
        }
        if (DrivePreferencesDirty())
        {
            string current = json.Serialize(pick);
            await Call("drive/preferences", D("pick", json.Deserialize<Dictionary<string, object>>(current)));
            savedDrivePreferences = current;
        }
        if (settingsDraftSaved != null) settingsDraftSaved();
    }
}
