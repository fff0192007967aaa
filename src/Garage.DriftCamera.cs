/*
 * Builds and runs the drift camera settings page. CameraPage fetches the camera data and builds a
 * SettingsView with its controls. It then starts a 150 ms timer whose PollTick pushes unsaved
 * edits and reads camera/status. The view's active, busy, dirty and pending fields are shared
 * between the timer, the event handlers and Deactivate, which stops polling and flushes a final
 * live edit. Preset actions call the service and then rebuild either the combo box or the whole
 * page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

public partial class Garage : Window {
    sealed partial class SettingsView {
        /// <summary>
        /// The method is async void on a 150 ms timer, so busy keeps a second tick from starting
        /// while a save or status call is still awaited.
        /// </summary>
        internal async void PollTick() {
            if (busy || !active || owner.closing) return;
            busy = true;
            try {
                try {
                    // Unsaved edits are pushed on every tick while live updates are on. The status
                    // throttle below does not delay them.
                    if (dirty && liveUpdates.IsChecked == true) await save();
                    // Deactivate may have run during the await, so each await is followed by an
                    // active check before the UI is touched.
                    if (!active) return;
                    if (DateTime.UtcNow < nextPoll) return;
                    // The status request is limited to one per 500 ms; about two of every three
                    // ticks stop here.
                    nextPoll = DateTime.UtcNow.AddMilliseconds(500);
                    var d = await owner.Call("camera/status", null);
                    if (!active) return;
                    if (B(d, "connected") && new[] { "0.4.2", "0.4.3", "0.4.4", "0.4.5" }.Contains(S(d, "version", ""))) {
                        var live = Obj(Val(d, "values", null));
                        // pending holds the revision a save is waiting for. When the game's
                        // revision reaches it, the live values are compared with what was sent to
                        // tell a confirmed apply from another panel's change.
                        if (pending > 0 && N(d, "revision", 0) >= pending) {
                            feedback.Text = same(live, sent) ? "Applied live in game" : "Changed by another camera panel";
                            pending = 0;
                        } else if (pending > 0 && N(d, "ui_revision", 0) > pending) {
                            feedback.Text = "Changed by the in-game panel";
                            pending = 0;
                        } else if (pending > 0) {
                            // If there is no confirmation after 5 seconds, live updates are
                            // switched off, so later ticks stop resending until the user applies
                            // by hand.
                            if ((DateTime.UtcNow - pendingSince).TotalSeconds > 5) {
                                liveUpdates.IsChecked = false;
                                feedback.Text = "EVO has not confirmed · press Apply camera to retry";
                            } else {
                                feedback.Text = "Waiting for the game to apply…";
                            }
                        } else if (!dirty) {
                            feedback.Text = "Live camera connected";
                        }
                        // Live values overwrite the controls only when there are no local edits
                        // and no save awaiting confirmation, so typing is never replaced mid-edit.
                        if (!dirty && pending == 0) fill(live);
                    } else {
                        // This branch covers a disconnected camera or a version outside the four
                        // listed; the message tells those cases apart by connected and dirty.
                        feedback.Text = dirty ? "Changes ready · press Apply camera" : B(d, "connected") ? "Camera update pending — close and reopen EVO once" : "Saved for next launch · camera offline";
                    }
                } catch (Exception ex) {
                    // Any failure turns live updates off, so the next tick does not retry the same
                    // save automatically.
                    liveUpdates.IsChecked = false;
                    if (active) feedback.Text = "Could not update camera: " + ex.Message + " · press Apply camera to retry";
                }
            } finally {
                // Because of the finally, busy is cleared on every early return as well as on an
                // exception.
                busy = false;
            }
        }
        internal async void Deactivate() {
            if (!active) return;
            // Clearing active first makes an in-flight PollTick stop at its next active check.
            active = false;
            timer.Stop();
            // A final save happens only for pending live edits, and never while the window is
            // closing.
            if (!dirty || liveUpdates.IsChecked != true || owner.closing) return;
            try { await save(); }
            catch (Exception ex) { owner.status.Text = "Could not save camera: " + ex.Message; }
        }
        internal async Task SavePreset() {
            var name = title.Text.Trim();
            // Names are compared after trimming, so " A " replaces an existing preset named "A"
            // once confirmed.
            bool replace = library.Any(row => S(row, "name", "") == name);
            if (replace && MessageBox.Show(owner, "Replace camera preset " + name + "?", "Save camera preset", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // A copy of values is sent, so later slider changes do not alter the request object.
            var d = await owner.Call("camera/preset/save", D(new object[] { "name", name, "values", new Dictionary<string, object>(values), "replace", replace }));
            library = Rows(d, "presets");
            preset.Items.Clear();
            foreach (var row in library)
                preset.Items.Add(new Choice(S(row, "name", ""), S(row, "name", "") + (B(row, "builtin") ? "" : " (custom)"), row));
            // The saved name must be in the returned list, since First throws when no item
            // matches.
            preset.SelectedItem = preset.Items.Cast<Choice>().First(item => S(item.Data, "name", "") == name);
            owner.status.Text = "Preset saved. It is also available in the in-game camera panel.";
        }
        internal async Task Reload() {
            await owner.CameraPage(parent);
        }
        internal async Task DeletePreset() {
            var row = Selected(preset).Data;
            // Built-in presets and a selection with an empty data row are rejected before any
            // confirmation is shown.
            if (B(row, "builtin") || row.Count == 0) throw new InvalidOperationException("Select a custom preset first.");
            if (MessageBox.Show(owner, "Delete " + S(row, "name", "") + "?", "Delete camera preset", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            await owner.Act("camera/preset/delete", D(new object[] { "name", S(row, "name", "") }), "Preset deleted", false);
            // The whole page is rebuilt, which also replaces this view through stopCameraPage.
            await owner.CameraPage(parent);
        }
        internal void SetBehavior(int mode) {
            values["Behavior"] = mode;
            changed();
        }
        internal static bool MatchesKey(List<object> field, string key) {
            // The first element of a field list is its key, compared as a string.
            return Convert.ToString(field[0]) == key;
        }
    }
    /// <summary>
    /// Builds the drift camera section on a SettingsView, whose timer polls camera/status until
    /// Deactivate, which is registered as stopCameraPage and as a cleanup.
    /// </summary>
    async Task CameraPage(StackPanel parent) {
        // Captured before the await; a newer render, section request or page makes this one stale.
        int generation = this.generation, request = ++cameraPageRequest, settingsGeneration = settingsRequest;
        // The previous view is stopped before the await, so two timers never poll at once.
        if (stopCameraPage != null) stopCameraPage();
        var data = await Call("camera", null);
        // The result is dropped if the user left Settings or a newer render or request started
        // during the call.
        if (current != "Settings" || generation != this.generation || request != cameraPageRequest || settingsGeneration != settingsRequest) return;
        parent.Children.Clear();
        var card = Card(parent, "Drift camera");
        // When the camera is not installed, only the install prompt is shown, and no view or timer
        // is created.
        if (!B(data, "installed")) {
            card.Children.Add(Text("Set up the included Drift Camera and in-game controls to get started.", 14, false));
            card.Children.Add(Btn("Install camera and UI", InstallModding, true));
            return;
        }
        var view = new SettingsView { owner = this, parent = parent, values = Obj(Val(data, "values", null)), active = true, firstSave = true, library = Rows(data, "presets"),
            sliders = new Dictionary<string, Slider>(), behaviorButtons = new Dictionary<int, RadioButton>(), fields = Arr(data, "fields").Select(f => ((IEnumerable)f).Cast<object>().ToList()).ToList() };
        // The view calls its own methods through these delegates.
        view.changed = view.MarkChanged; view.paintToggle = view.PaintToggle; view.showResponse = view.ShowResponse; view.fill = view.Fill; view.save = view.Save; view.same = view.Same;
        card.Children.Add(Text("Adjust chase views live, or turn off live updates and press Apply camera. The status confirms when EVO receives your settings.", 12, false));
        view.feedback = Text("Connecting to camera…", 12, false);
        card.Children.Add(view.feedback);
        WrapPanel primary = Bar(card);
        // Live updates start on each time the page is built.
        view.liveUpdates = Check("Live updates", true);
        primary.Children.Add(view.liveUpdates);
        view.toggle = Btn("", view.ToggleEnabled, false);
        primary.Children.Add(view.toggle);
        view.PaintToggle();
        view.invert = Check("Invert orbit direction", B(view.values, "Invert"));
        view.invert.Click += view.InvertChanged;
        card.Children.Add(Text("Camera behavior", 17, true));
        WrapPanel modes = Bar(card);
        string[] names = { "Drift angle", "Sideways velocity", "Chassis direction", "Travel direction" };
        for (int m = 0; m < names.Length; m++) {
            int mode = m;
            // IsChecked is set before the Checked handlers are attached, so selecting the stored
            // behavior does not mark the view changed.
            var button = new RadioButton { Content = names[m], GroupName = "CameraBehavior", Style = (Style)Resources["DriveTab"], IsChecked = m == (int)N(view.values, "Behavior", 0) };
            AutomationProperties.SetName(button, names[m]);
            // SetBehavior is subscribed first, so BehaviorChecked shows the response of the new behavior.
            button.Checked += delegate { view.SetBehavior(mode); };
            button.Checked += view.BehaviorChecked;
            view.behaviorButtons[m] = button;
            modes.Children.Add(button);
        }
        // First throws if the service's field list lacks the key, so every name listed here must
        // be present in it.
        Action<Panel, string> add = (target, key) => view.AddSlider(target, view.fields.First(f => SettingsView.MatchesKey(f, key)));
        foreach (var key in new[] { "Height", "Distance", "TargetHeight", "MaxAngle", "Gain" }) add(card, key);
        view.driftResponse = new StackPanel(); card.Children.Add(view.driftResponse);
        add(view.driftResponse, "ResponseSeconds"); add(view.driftResponse, "TransitionSeconds");
        view.directionResponse = new StackPanel(); card.Children.Add(view.directionResponse);
        add(view.directionResponse, "DirectionSeconds");
        view.basicResponse = new StackPanel(); card.Children.Add(view.basicResponse);
        add(view.basicResponse, "VelocityLag");
        // This call sets which of the three response panels are visible for the current behavior.
        view.ShowResponse();
        card.Children.Add(Text("Lower smoothing values respond faster. Transition smoothing keeps the same response through centre.", 12, false));
        var advanced = (StackPanel)Section(card, "Advanced tuning").Content;
        advanced.Children.Add(view.invert);
        foreach (var f in view.fields.Where(view.IsNewField)) view.AddSlider(advanced, f);
        // Items are added one by one, not through ItemsSource, because SavePreset refills them.
        view.preset = new ComboBox();
        AutomationProperties.SetName(view.preset, "Camera preset");
        foreach (var row in view.library) view.preset.Items.Add(new Choice(S(row, "name", ""), S(row, "name", "") + (B(row, "builtin") ? "" : " (custom)"), row));
        // The first preset starts out selected.
        view.preset.SelectedIndex = 0;
        Field(card, "Camera preset", view.preset, 440);
        WrapPanel actions = Bar(card);
        actions.Children.Add(Btn("Apply camera", view.Apply, true));
        actions.Children.Add(Btn("Load preset", view.LoadPreset, false));
        actions.Children.Add(Btn("Defaults", view.ResetCamera, false));
        view.timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // PollTick is async void, so the tick handler does not wait for it to finish.
        view.timer.Tick += delegate { view.PollTick(); };
        stopCameraPage = view.Deactivate;
        // Registering Deactivate as a cleanup stops the timer when the page is torn down, not only
        // when it is rebuilt.
        cleanups.Add(stopCameraPage);
        view.timer.Start();
        var saved = Card(parent, "Your camera presets");
        view.title = Input("Custom preset name", "", false);
        Field(saved, "Preset name (up to 32 characters)", view.title, 440);
        WrapPanel presetRow = Bar(saved);
        presetRow.Children.Add(Btn("Save / replace preset", view.SavePreset, true));
        presetRow.Children.Add(Btn("Refresh presets", view.Reload, false));
        presetRow.Children.Add(Btn("Delete selected custom preset", view.DeletePreset, false));
    }
    async Task InstallModding() {
        await Act("modding/setup", null, "Camera and UI installed · restart EVO", false);
        // Navigating to the current page again rebuilds it, so the installed camera controls
        // replace the install prompt.
        await Navigate(current);
    }
}
