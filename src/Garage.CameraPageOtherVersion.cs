/*
 * Builds the camera settings page inside the given panel. It fetches camera state from "camera"
 * and shows an install prompt if the camera is not installed. Otherwise it builds the on/off
 * toggle, the behavior radio buttons, sliders from the server's field list, and preset controls,
 * all editing one shared `values` dictionary. Apply sends that dictionary through `save`. A
 * DispatcherTimer polls "camera/status" and copies server values back into the controls unless
 * there are unsaved local edits. The request and generation counters discard stale results, and
 * `stopCameraPage` is added to `cleanups` so the timer can be stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Forms = System.Windows.Forms;
using Panel = System.Windows.Controls.Panel;

public partial class Garage : Window
{
    async Task camera(StackPanel parent)
    {
        // Capture the counters before awaiting. If the page is re-rendered or left during the
        // call, the check after the await returns early instead of drawing over the newer page.
        var request = ++cameraPageRequest;
        var renderGeneration = generation;
        int settingsGeneration = settingsRequest;
        // Stop the previous render's poller first so two timers never write to the same state.
        if (stopCameraPage != null) stopCameraPage();
        var response = await Call("camera", null);
        if (current != "Settings" || renderGeneration != generation
            || request != cameraPageRequest || settingsGeneration != settingsRequest) return;
        parent.Children.Clear();
        StackPanel card = Card(parent, null);
        // When not installed, only the install prompt is shown and no timer is started.
        if (!B(response, "installed")) {
            card.Children.Add(Text("Set up the included Drift Camera and in-game controls to get started.", 14, false));
            card.Children.Add(Btn("Install camera and UI", delegate { return installCamera(); }, true));
            return;
        }
        WrapPanel actions = new WrapPanel();
        card.Children.Add(actions);
        Dictionary<string, object> values = Obj(Val(response, "values", null));
        TextBlock feedback = Text("Connecting to camera…", 12, false);
        card.Children.Add(feedback);
        // These flags are shared by the closures below. `dirty` marks unsaved edits, `busy` marks
        // a poll in flight, `filling` marks programmatic updates that change handlers must ignore,
        // and `active` allows polling.
        bool dirty = false, busy = false, filling = false, active = true, firstSave = true;
        // This revision is sent with each status poll, and a failed poll sets it to -1.
        var pending = N(response, "revision", 0.0);
        var sent = new Dictionary<string, object>(values);
        // `nextPoll` starts at MinValue so the first tick polls at once. `pendingSince` is set
        // only here, so the poll backoff measures time since the page was built.
        DateTime nextPoll = DateTime.MinValue;
        DateTime pendingSince = DateTime.UtcNow;
        WrapPanel primary = Bar(card);
        CheckBox liveUpdates = Check("Live updates", true);
        primary.Children.Add(liveUpdates);
        Action changed = delegate {
            if (!filling) { dirty = true;
                feedback.Text = "Changes ready · press Apply camera"; }
        };
        Button toggle = null;
        // Restyles the toggle, then removes it and reinserts it at index 1, after the "Live
        // updates" checkbox. It relies on the toggle already being a child of a WrapPanel, which
        // holds once it is added to `primary`.
        Action paintToggle = delegate {
            bool on = B(values, "Enabled");
            toggle.Content = on ? "Camera on" : "Camera off";
            ((WrapPanel)toggle.Parent).Children.Remove(toggle);
            toggle.Style = (Style)FindResource(on ? "AccentButton" : "QuietButton");
            toggle.Background = on ? Brush("#FFE15B26") : Brush("#262F3A");
            toggle.BorderBrush = on ? Brush("#FFFFA26A") : Brush("#3E4A58");
            toggle.Foreground = on ? Brushes.White : Brush("#E3E9F0");
            primary.Children.Insert(1, toggle);
            values["Enabled"] = on;
        };
        // `toggle` is declared as null beforehand so `paintToggle` can capture the variable before
        // the button exists.
        toggle = Btn(B(values, "Enabled") ? "Camera on" : "Camera off", delegate {
            values["Enabled"] = !B(values, "Enabled"); paintToggle(); changed();
            return Task.FromResult(0); }, B(values, "Enabled"));
        toggle.MinWidth = 150;
        primary.Children.Add(toggle);
        CheckBox invert = Check("Invert orbit direction", B(values, "Invert"));
        invert.Click += delegate { values["Invert"] = invert.IsChecked == true; changed(); };
        card.Children.Add(Text("Camera follows", 14, true));
        WrapPanel modes = Bar(card);
        var behaviorButtons = new Dictionary<int, RadioButton>();
        string[] names = { "Drift angle", "Sideways velocity", "Chassis direction", "Travel direction" };
        for (int i = 0; i < names.Length; i++) {
            // Copy the loop index so each Checked handler captures its own mode. Capturing `i`
            // directly would give every handler the final value. The mode is stored as a double to
            // match the numbers read from the response.
            int mode = i;
            var button = new RadioButton { Content = names[i], GroupName = "CameraBehavior",
                Style = (Style)Resources["DriveTab"],
                IsChecked = mode == (int)N(values, "Behavior", 0.0) };
            AutomationProperties.SetName(button, names[i]);
            behaviorButtons[mode] = button; modes.Children.Add(button);
            button.Checked += delegate { if (!filling) { values["Behavior"] = (double)mode; changed(); } };
        }
        var sliders = new Dictionary<string, Slider>();
        var fields = Arr(response, "fields").Select(f => f as List<object>).ToList();
        string[] outsideNames = { "Height", "Distance", "TargetHeight", "MaxAngle", "Gain" };
        // Places one field's slider into `target` and records it in `sliders` by key. Spin's third
        // argument is chosen as 1 for the two dead-zone keys, 2 for the four gain/exponent keys,
        // and 0 otherwise. Angle keys get a degree suffix.
        Action<Panel, List<object>> addField = delegate (Panel target, List<object> f) {
                string key = S(f, "key", ""); double max = N(f, "max", 1);
                string suffix = key == "MaxAngle" || key == "SlideMaxAngle" ? "°" : "";
                bool tenths = key == "DriftVelocityTurnDeadZone" || key == "DriftVelocityTurnDeadZoneOld";
                bool thousandths = key == "DriftAngularVelocityYawForwardGain"
                    || key == "DriftAngularVelocityYawBackwardGain"
                    || key == "DriftVelocityLinearGain" || key == "DriftVelocityYawExponent";
                Slider slider = Spin(target, S(f, "name", key), N(f, "value", 0),
                    tenths ? 1 : thousandths ? 2 : 0,
                    N(f, "min", 0), max, N(f, "step", 0.01), suffix, delegate (double _) { changed(); });
                slider.Width = 350;
                sliders[key] = slider;
            };
        // First throws if the field list lacks any of these keys. The array order sets the display
        // order.
        foreach (var key in outsideNames) addField(card, fields.First(f => S(f, "key", "") == key));
        // Each of these three panels holds a behavior-specific slider, and showResponse shows at
        // most one of them.
        StackPanel driftResponse = new StackPanel();
        card.Children.Add(driftResponse);
        addField(driftResponse, fields.First(f => S(f, "key", "") == "DriftVelocitySpeedDeadZone"));
        addField(driftResponse, fields.First(f => S(f, "key", "") == "DriftVelocityTurnDeadZone"));
        StackPanel directionResponse = new StackPanel();
        card.Children.Add(directionResponse);
        addField(directionResponse, fields.First(f => S(f, "key", "") == "DirectionTrackingGain"));
        StackPanel basicResponse = new StackPanel();
        card.Children.Add(basicResponse);
        addField(basicResponse, fields.First(f => S(f, "key", "") == "TrackingGain"));
        Action showResponse = delegate {
            // Adding 0.5 before truncating tolerates non-integral stored numbers, so 0.9999 maps
            // to mode 1. Mode 0 (drift angle) shows none of the three panels.
            int mode = (int)(N(values, "Behavior", 0.0) + 0.5);
            bool isDriftAngle = mode == 0, isVelocity = mode == 1, isDirection = mode == 2;
            driftResponse.Visibility = isVelocity ? Visibility.Visible : Visibility.Collapsed;
            directionResponse.Visibility = isDirection ? Visibility.Visible : Visibility.Collapsed;
            basicResponse.Visibility = mode == 3 ? Visibility.Visible : Visibility.Collapsed;
        };
        // This adds a second Checked handler to each button. It runs after the one that stores
        // Behavior, so showResponse reads the new mode, and it also runs while filling.
        foreach (var button in behaviorButtons.Values) button.Checked += delegate { showResponse(); };
        showResponse();
        Expander advanced = Section(card, "Advanced tuning");
        var adv = (StackPanel)advanced.Content;
        adv.Children.Add(invert);
        // Every field not already placed above goes into Advanced tuning, in the server's order.
        foreach (var f in fields.Where(f => !sliders.ContainsKey(S(f, "key", "")))) addField(adv, f);
        var library = Rows(response, "presets");
        var preset = Select("Camera preset", library.Select(d => new Choice(S(d, "value", ""), S(d, "name", ""))), null);
        Field(actions, "Preset", preset, 210); WrapPanel row = Bar(actions);
        // Loads a full settings dictionary into the controls while `filling` is set, so slider and
        // radio handlers do not mark the page dirty. It ends by clearing `dirty`.
        Action<Dictionary<string, object>> fill = delegate(Dictionary<string, object> items) {
            filling = true; foreach (var item in items) if (sliders.ContainsKey(item.Key)) {
                double max = N(fields.First(f => S(f, "key", "") == item.Key), "max", 1);
                sliders[item.Key].Value = (item.Key != "DriftVelocityTurnDeadZone" && item.Key != "DriftVelocityTurnDeadZoneOld"
                    && item.Key != "DriftAngularVelocityYawForwardGain"
                    && item.Key != "DriftAngularVelocityYawBackwardGain"
                    && item.Key != "DriftVelocityLinearGain"
                    && item.Key != "DriftVelocityYawExponent") || max != 1 || N(item.Value, 0) < 1 ? N(item.Value, 0)
                    : N(item.Value, 0) >= 4 ? 17 : N(item.Value, 0) >= 2 ? 7 : 2;
                // Clamp the incoming value into the field's [min, max]. For example, 1.5 with min
                // 0 and max 1 becomes 1.
                sliders[item.Key].Value = Math.Min(max,
                    Math.Max(N(item.Value, 0), N(fields.First(f => S(f, "key", "") == item.Key), "min", 0)));
            } values = Obj(items); filling = false; preset.Value = S(items, "Preset", "custom");
            foreach (var pair in behaviorButtons) if (pair.Key == (int)(N(values, "Behavior", 0.0) + 0.5)) pair.Value.IsChecked = true;
            invert.IsChecked = B(values, "Invert"); paintToggle(); showResponse(); dirty = false; feedback.Text = "Saved camera ready"; };
        row.Children.Add(Btn("Load preset", delegate {
            return Act("preset", D(new object[]{"preset",Selected(preset).Value}), "Preset loaded", false); }, false));
        row.Children.Add(Btn("Defaults", delegate {
            return Act("defaults", null, "Defaults restored", false); }, false));
        // `dirty` is cleared before the request so the poller may again accept server values.
        Func<Task> save = delegate { dirty = false; return Act("save", values, "Ready · camera applied", true); };
        row.Children.Insert(0, Btn("Apply camera", delegate { return save(); }, true));
        // Dictionaries match when they have the same count and every key of `a` exists in `b` with
        // a non-null value. Doubles on both sides are compared after rounding to 3 decimals, so
        // 0.1234 and 0.12341 both become 0.123 and match.
        Func<Dictionary<string, object>, Dictionary<string, object>, bool> same = delegate(Dictionary<string, object> a, Dictionary<string, object> b) {
            return a.Count == b.Count && a.All(i => b.ContainsKey(i.Key) && b[i.Key] != null && Equals(i.Value is double && b[i.Key] is double ? Math.Round((double)i.Value, 3) : i.Value, b[i.Key] is double ? Math.Round((double)b[i.Key], 3) : b[i.Key])); };
        // The 150 ms tick only checks whether a poll is due. The actual poll rate comes from
        // `nextPoll`.
        DispatcherTimer timer = new DispatcherTimer(); timer.Interval = TimeSpan.FromMilliseconds(150);
        // `busy` prevents overlapping polls, since the continuation clears it only when done.
        timer.Tick += delegate { if (!active || busy || nextPoll > DateTime.UtcNow) return; busy = true;
            Call("camera/status?revision=" + pending.ToString(CultureInfo.InvariantCulture)).ContinueWith(t => {
                // The continuation runs on the UI context. It rechecks that this page is still
                // current and clears `busy` before bailing out.
                if (!(bool)Dispatcher.Invoke((Func<bool>)(() => active && current == "Settings" && renderGeneration == generation
                    && request == cameraPageRequest && settingsGeneration == settingsRequest))) { busy = false; return; }
                // On failure or an empty result, the revision is reset and the next poll waits 500
                // ms.
                if (t.IsFaulted || t.Result == null) { pending = -1; nextPoll = DateTime.UtcNow.AddMilliseconds(500);
                    feedback.Text = "Camera link retrying"; busy = false; return; }
                // Keep the previous revision when the reply has no "applied" value.
                pending = N(t.Result, "applied", pending); feedback.Text = S(t.Result, "message", "");
                var incoming = Obj(Val(t.Result, "values", null));
                // Server values overwrite the controls only when there are no unsaved edits, or
                // when the incoming values equal `sent`, and never during a fill.
                if ((!dirty || same(incoming, sent)) && !filling) { filling = true;
                    values = incoming; foreach (var item in values) if (sliders.ContainsKey(item.Key)) sliders[item.Key].Value = N(item.Value, 0);
                    preset.Value = S(values, "Preset", "custom"); invert.IsChecked = B(values, "Invert");
                    paintToggle(); showResponse(); filling = false; }
                // Backoff by page age: under 2 s polls every 60 ms, under 5 s every 250 ms, under
                // 10 s every 1 s, under 30 s every 5 s, and after that every 30 s. At 7 s, for
                // example, the next poll is 1000 ms away.
                TimeSpan age = DateTime.UtcNow - pendingSince;
                nextPoll = DateTime.UtcNow.AddMilliseconds(age.TotalSeconds<2 ? 60 : age.TotalSeconds<5 ? 250
                    : age.TotalSeconds<10 ? 1000 : age.TotalSeconds<30 ? 5000 : 30000);
                // After 30 minutes the timer stops and `active` blocks any further tick.
                if (age.TotalMinutes >= 30) { active = false; timer.Stop(); feedback.Text = "Camera preview paused · ready to resume"; }
                busy = false;
            }, TaskScheduler.FromCurrentSynchronizationContext()); };
        stopCameraPage = delegate { active = false; timer.Stop(); };
        cleanups.Add(stopCameraPage);
        timer.Start();
        StackPanel manage = (StackPanel)Section(adv, "Save or manage camera presets").Content;
        var title = Input("Custom preset name", "", false); Field(manage, "Preset name (up to 32 characters)", title, 440);
        WrapPanel presetRow = Bar(manage); presetRow.Children.Add(Btn("Save / replace preset", delegate {
            // Sends the typed title together with the current `values` as the preset body.
            return Act("presets/save", D(new object[]{"title",title.Text,"values",Val(values)}), "Custom preset saved", false); }, true));
        presetRow.Children.Add(Btn("Refresh presets", delegate { title.Text=""; return Refresh("Preset library refreshed"); }, false));
        presetRow.Children.Add(Btn("Delete selected custom preset", delegate {
            // Deletes only on Yes. Otherwise it returns an already completed task, so no request
            // is made.
            return MessageBoxResult.Yes!=MessageBox.Show("Delete the selected custom preset?","EVO Garage",
                MessageBoxButton.YesNo,MessageBoxImage.Warning)?(Task)Task.FromResult(0):Act("presets/delete",D(new object[]{"key",Selected(preset).Value}),"Custom preset deleted",false); }, false));
        // The log text comes from the initial response and is not updated by polling.
        Expander log = Section(adv, "Camera log"); ((StackPanel)log.Content).Children.Add(Input("Camera log", S(response, "log", ""), true));
    }
}
