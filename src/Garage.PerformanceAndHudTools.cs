/*
 * Builds two cards for the Garage window: one shows or hides the wrong-way popup, and one applies
 * or restores a lower-memory graphics profile. Each card reads its state from a backend endpoint
 * through Call and fills in its text. A self-referencing refresh delegate then rebuilds the card's
 * button bar. Every button runs its action and then refreshes, so the card always redraws from
 * state it has just read again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;

public partial class Garage : Window
{
    private async Task WrongWay(StackPanel parent)
    {
        StackPanel card = Card(parent, "Wrong-way warning");
        TextBlock intro = Text("Hide the red wrong-way popup on every track. EVO decides when you are going the wrong way from each track's route; this only removes the popup. Takes effect the next time a session loads.", 13d, false);
        intro.TextWrapping = TextWrapping.Wrap;
        card.Children.Add(intro);
        TextBlock state = Text("Checking...", 12d, false);
        card.Children.Add(state);
        WrapPanel bar = Bar(card);
        // Declared as null first so the lambda body can call paint itself after a save.
        Func<Task> paint = null;
        paint = async () =>
        {
            Dictionary<string, object> d = await Call("hud/wrongway", null);
            bool hidden = B(d, "hidden");
            state.Text = hidden ? "Hidden on every track" : "Shown (EVO default)" + (B(d, "loader_present") ? "" : " · ACE UI App Loader is missing, so it cannot be hidden");
            // The bar is cleared on each paint, so repeated toggles don't pile up buttons.
            bar.Children.Clear();
            // The label and the value sent both come from the hidden flag this paint read. If the
            // popup was hidden, the button sends false, and the reverse.
            bar.Children.Add(Btn(hidden ? "Show wrong-way warning" : "Hide wrong-way warning", async () =>
            {
                await Act("hud/wrongway/save", D(new object[] { "hidden", !hidden }), (hidden ? "Wrong-way warning shown" : "Wrong-way warning hidden") + " · applies when the next session loads", false);
                await paint();
            }, !hidden));
        };
        // Only the first paint is wrapped. A failure in a paint started from the toggle button is
        // not caught here.
        try
        {
            await paint();
        }
        catch (Exception ex)
        {
            state.Text = "Could not read the wrong-way setting: " + ex.Message;
        }
    }

    private async Task MemorySaver(StackPanel parent, StackPanel settingsRoot)
    {
        StackPanel card = Card(parent, "Memory Saver");
        card.Children.Add(Text("Lower texture quality and texture pool, smaller reflections and mirrors, and at most 8 cars ahead / 4 behind. Resolution, driving controls and physics stay as they are. Use Lite car downloads too.", 13d, false));
        card.Children.Add(Text("Changes take effect after restarting EVO. Savings depend on the track and cars; this cannot guarantee against every allocation failure.", 12d, false));
        TextBlock info = Text("Checking memory…", 13d, false);
        card.Children.Add(info);
        WrapPanel actions = Bar(card);
        // Same self-reference pattern. Refresh is also passed directly as the Refresh button's
        // handler.
        Func<Task> refresh = null;
        refresh = async () =>
        {
            Dictionary<string, object> d = await Call("memory-saver", null);
            Dictionary<string, object> memory = Obj(Val(d, "memory", null));
            info.Text = (B(d, "matches") ? "Memory Saver applied" : "Current graphics profile") + (B(memory, "available") ? string.Format(CultureInfo.InvariantCulture, " · Windows allocations {0:0.0} / {1:0.0} GiB · remaining {2:0.0} GiB", N(memory, "committed_gb", 0d), N(memory, "limit_gb", 0d), N(memory, "headroom_gb", 0d)) : "");
            // The warning depends on memory being available. Headroom of 3.2 GiB adds the note,
            // but exactly 4.0 does not.
            if (B(memory, "available") && N(memory, "headroom_gb", 0d) < 4d)
            {
                info.Text += " · Low headroom: close unused apps before loading another session";
            }
            actions.Children.Clear();
            Button apply = Btn("Apply Memory Saver", async () =>
            {
                // Pending settings drafts are flushed before the apply call. The settings view is
                // then rebuilt into settingsRoot, or into parent when settingsRoot is null.
                await FlushSettingsDrafts();
                await Act("memory-saver/apply", null, "Memory Saver applied · reopen EVO", false);
                await GameSettings(settingsRoot ?? parent);
            }, true);
            // Apply is disabled while EVO is running.
            apply.IsEnabled = !B(d, "running");
            actions.Children.Add(apply);
            Button restore = Btn("Restore previous graphics", async () =>
            {
                await FlushSettingsDrafts();
                await Act("memory-saver/restore", null, "Previous graphics restored; later edits preserved", false);
                await GameSettings(settingsRoot ?? parent);
            }, false);
            // Restore needs EVO closed and also a previous profile reported by can_restore.
            restore.IsEnabled = !B(d, "running") && B(d, "can_restore");
            actions.Children.Add(restore);
            actions.Children.Add(Btn("Refresh memory", refresh, false));
            if (B(d, "running"))
            {
                info.Text += " · Close EVO to apply or restore";
            }
        };
        // Unlike WrongWay, this first refresh is not wrapped, so its exceptions reach the caller.
        await refresh();
    }
}
