/*
 * Pushes camera settings to the game through garage.Call and polls camera status to confirm them.
 * Save sends a copy of values and records the returned revision as pending. Tick runs repeatedly:
 * it autosaves while live updates are checked, then at most every 500 ms reads status and settles
 * pending against revision and ui_revision. The shared busy flag keeps ApplyNow and Tick from
 * overlapping, and clearing active stops further polling once the page is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window {
    private sealed partial class CameraSession {
        internal async Task Save() {
            // dirty is cleared before the await, so edits made during the call set it again and
            // are sent next time; a failed call restores it.
            dirty = false;
            var snapshot = new Dictionary<string, object>(values);
            // Backup carries firstSave, which is cleared after the first call that succeeds, so
            // later saves send false.
            snapshot["Backup"] = firstSave;
            try {
                var result = await garage.Call("camera/live", snapshot);
                firstSave = false;
                // pending is the revision the game must report before the save counts as applied.
                // sent keeps the snapshot so Tick can compare it with the live values.
                pending = N(result, "revision", 0d);
                pendingSince = DateTime.UtcNow;
                sent = snapshot;
            } catch {
                dirty = true;
                throw;
            }
        }

        internal async Task ApplyNow() {
            // A press while Tick or another apply is running is ignored rather than queued.
            if (busy) return;
            busy = true;
            try {
                await Save();
                feedback.Text = "Saved · waiting for EVO to confirm";
            } catch (Exception ex) {
                dirty = true;
                // Unchecking live updates stops Tick from retrying the failing save on every tick.
                liveUpdates.IsChecked = false;
                feedback.Text = "Could not apply: " + ex.Message;
            } finally {
                busy = false;
            }
        }

        /// <summary>
        /// Any exception is caught inside, because an async void method cannot pass errors to its
        /// caller.
        /// </summary>
        internal async void Tick() {
            if (busy || !active || garage.closing) return;
            busy = true;
            try {
                try {
                    if (dirty && liveUpdates.IsChecked == true) await Save();
                    // active is checked again after each await because Leave may have run in the
                    // meantime.
                    if (!active) return;
                    if (DateTime.UtcNow >= nextPoll) {
                        nextPoll = DateTime.UtcNow.AddMilliseconds(500d);
                        var state = await garage.Call("camera/status", null);
                        if (!active) return;
                        // Only these version strings are treated as able to report live values;
                        // any other state falls to the offline or pending messages.
                        if (B(state, "connected") && new[] { "0.4.2", "0.4.3", "0.4.4" }.Contains(S(state, "version", ""))) {
                            var live = Obj(Val(state, "values", null));
                            // Example: with pending 12, a status revision of 12 or more confirms
                            // the save. The message then depends on whether the live values still
                            // equal what was sent.
                            if (pending > 0d && N(state, "revision", 0d) >= pending) {
                                feedback.Text = same(live, sent) ? "Applied live in game" : "Changed by another camera panel";
                                pending = 0d;
                            } else if (pending > 0d && N(state, "ui_revision", 0d) > pending) {
                                feedback.Text = "Changed by the in-game panel";
                                pending = 0d;
                            } else if (pending > 0d) {
                                // Once more than 5 seconds pass without confirmation, live updates
                                // are switched off and the user must apply manually.
                                if ((DateTime.UtcNow - pendingSince).TotalSeconds > 5d) {
                                    liveUpdates.IsChecked = false;
                                    feedback.Text = "EVO has not confirmed · press Apply camera to retry";
                                } else {
                                    feedback.Text = "Waiting for the game to apply…";
                                }
                            } else if (!dirty) {
                                feedback.Text = "Live camera connected";
                            }
                            // Game values fill the form only when there are no local edits and
                            // nothing pending, so unsent changes are never overwritten.
                            if (!dirty && pending == 0d) fill(live);
                        } else {
                            feedback.Text = dirty ? "Changes ready · press Apply camera" : B(state, "connected") ? "Camera update pending — close and reopen EVO once" : "Saved for next launch · camera offline";
                        }
                    }
                } catch (Exception ex) {
                    liveUpdates.IsChecked = false;
                    if (active) feedback.Text = "Could not update camera: " + ex.Message + " · press Apply camera to retry";
                }
            } finally {
                busy = false;
            }
        }

        internal async void Leave() {
            if (!active) return;
            // active is cleared before the await so a Tick already in progress stops at its next
            // check.
            active = false;
            timer.Stop();
            if (dirty && liveUpdates.IsChecked == true && !garage.closing) {
                try {
                    await Save();
                } catch (Exception ex) {
                    garage.status.Text = "Could not save camera: " + ex.Message;
                }
            }
        }

        internal async Task SavePreset() {
            var match = new PresetMatch { session = this, name = title.Text.Trim() };
            // A name matching an existing row turns the save into a replace, which needs
            // confirmation.
            bool replace = library.Any(match.MatchesRow);
            if (replace && MessageBox.Show(garage, "Replace camera preset " + match.name + "?", "Save camera preset", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var result = await garage.Call("camera/preset/save", D("name", match.name, "values", new Dictionary<string, object>(values), "replace", replace));
            library = Rows(result, "presets");
            preset.Items.Clear();
            foreach (var row in library)
                preset.Items.Add(new Choice(S(row, "name", ""), S(row, "name", "") + (B(row, "builtin") ? "" : " (custom)"), row));
            preset.SelectedItem = preset.Items.Cast<Choice>().First(match.MatchesChoice);
            garage.status.Text = "Preset saved. It is also available in the in-game camera panel.";
        }

        internal async Task Reload() {
            await garage.CameraPage(parent);
        }

        internal async Task DeletePreset() {
            var row = Selected(preset).Data;
            // An empty row covers the case where no real preset is selected.
            if (B(row, "builtin") || row.Count == 0) throw new InvalidOperationException("Select a custom preset first.");
            if (MessageBox.Show(garage, "Delete " + S(row, "name", "") + "?", "Delete camera preset", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            await garage.Act("camera/preset/delete", D("name", S(row, "name", "")), "Preset deleted", false);
            await garage.CameraPage(parent);
        }
    }

    private sealed class BehaviorChoice {
        public CameraSession session;
        public int mode;
        public void OnClick(object sender, RoutedEventArgs e) {
            session.values["Behavior"] = mode;
            session.changed();
        }
    }

    private sealed class FieldKey {
        public CameraSession session;
        public string key;
        public bool Matches(List<object> field) {
            // The field list's first element is compared as a string with key.
            return Convert.ToString(field[0]) == key;
        }
    }
}
