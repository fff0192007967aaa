using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window {
    sealed partial class CameraEditor {
        internal async void PollTick() {
            // Ticks can fire while an earlier tick is still awaiting, so busy keeps them from
            // overlapping. The finally clears it on every exit, including the early returns.
            if (busy || !active || owner.closing) return;
            busy = true;
            try {
                try {
                    if (dirty && liveUpdates.IsChecked == true) await save();
                    // Deactivate can run during any await, so active is checked again after each
                    // one before touching the panel.
                    if (!active) return;
                    if (DateTime.UtcNow < nextPoll) return;
                    // Status is asked for at most once per 500 ms, however often ticks arrive.
                    nextPoll = DateTime.UtcNow.AddMilliseconds(500);
                    var d = await owner.Call("camera/status", null);
                    if (!active) return;
                    // Only these versions count as live. Any other version takes the offline
                    // branch even when connected.
                    if (B(d, "connected") && new[] { "0.4.2", "0.4.3", "0.4.4", "0.4.5" }.Contains(S(d, "version", ""))) {
                        var live = Obj(Val(d, "values", null));
                        // Once the reported revision reaches the pending one, the game has
                        // processed it. Live values that differ from those sent mean another panel
                        // wrote over them.
                        if (pending > 0 && N(d, "revision", 0) >= pending) {
                            feedback.Text = same(live, sent) ? "Applied live in game" : "Changed by another camera panel";
                            pending = 0;
                        } else if (pending > 0 && N(d, "ui_revision", 0) > pending) {
                            feedback.Text = "Changed by the in-game panel";
                            pending = 0;
                        } else if (pending > 0) {
                            // After 5 seconds unconfirmed, live updates are switched off.
                            if ((DateTime.UtcNow - pendingSince).TotalSeconds > 5) {
                                liveUpdates.IsChecked = false;
                                feedback.Text = "EVO has not confirmed · press Apply camera to retry";
                            } else {
                                feedback.Text = "Waiting for the game to apply…";
                            }
                        } else if (!dirty) {
                            feedback.Text = "Live camera connected";
                        }
                        // Fields are refreshed from the game only with no local edits and nothing
                        // pending, so typing is never overwritten.
                        if (!dirty && pending == 0) fill(live);
                    } else {
                        feedback.Text = dirty ? "Changes ready · press Apply camera" : B(d, "connected") ? "Camera update pending — close and reopen EVO once" : "Saved for next launch · camera offline";
                    }
                } catch (Exception ex) {
                    liveUpdates.IsChecked = false;
                    if (active) feedback.Text = "Could not update camera: " + ex.Message + " · press Apply camera to retry";
                }
            } finally {
                busy = false;
            }
        }
        internal async void Deactivate() {
            if (!active) return;
            active = false;
            timer.Stop();
            // On close, edits are saved only when live updates are on and the owner is not
            // closing.
            if (!dirty || liveUpdates.IsChecked != true || owner.closing) return;
            try { await save(); }
            catch (Exception ex) { owner.status.Text = "Could not save camera: " + ex.Message; }
        }
        internal async Task SavePreset() {
            var name = title.Text.Trim();
            bool replace = library.Any(row => S(row, "name", "") == name);
            if (replace && MessageBox.Show(owner, "Replace camera preset " + name + "?", "Save camera preset", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var d = await owner.Call("camera/preset/save", D(new object[] { "name", name, "values", new Dictionary<string, object>(values), "replace", replace }));
            library = Rows(d, "presets");
            preset.Items.Clear();
            foreach (var row in library)
                preset.Items.Add(new Choice(S(row, "name", ""), S(row, "name", "") + (B(row, "builtin") ? "" : " (custom)"), row));
            // First throws if the returned list lacks the saved name.
            preset.SelectedItem = preset.Items.Cast<Choice>().First(item => S(item.Data, "name", "") == name);
            owner.status.Text = "Preset saved. It is also available in the in-game camera panel.";
        }
        internal async Task Reload() {
            await owner.CameraPage(parent);
        }
        internal async Task DeletePreset() {
            var row = Selected(preset).Data;
            if (B(row, "builtin") || row.Count == 0) throw new InvalidOperationException("Select a custom preset first.");
            if (MessageBox.Show(owner, "Delete " + S(row, "name", "") + "?", "Delete camera preset", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            await owner.Act("camera/preset/delete", D(new object[] { "name", S(row, "name", "") }), "Preset deleted", false);
            await owner.CameraPage(parent);
        }
        internal void SetBehavior(int mode) {
            values["Behavior"] = mode;
            changed();
        }
        internal static bool MatchesKey(List<object> field, string key) {
            return Convert.ToString(field[0]) == key;
        }
    }
    async Task InstallModding() {
        await Act("modding/setup", null, "Camera and UI installed · restart EVO", false);
        await Navigate(current);
    }
}
