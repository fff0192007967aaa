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
    private async Task TyreSmoke(StackPanel parent)
    {
        fx scope = new fx();
        scope.parent = parent;
        scope.bgl = this;
        // The generation and request are captured before the await. A response that arrives after
        // the user leaves Settings, or after a newer refresh starts, is dropped so it cannot draw
        // over newer content.
        int mine = generation;
        int request = settingsRequest;
        Dictionary<string, object> d = await Call("smoke", null);
        if (current != "Settings" || mine != generation || request != settingsRequest)
        {
            return;
        }
        // The old card is cleared only after the response arrives, so it stays visible while the
        // request is pending.
        scope.parent.Children.Clear();
        StackPanel card = Card(scope.parent, "Tyre smoke");
        if (!B(d, "ok"))
        {
            card.Children.Add(Text(S(d, "error", ""), 14d, false));
            return;
        }
        card.Children.Add(Text("Reduce smoke density and opacity at every particle quality. Close EVO, press Apply smoke amount, then reopen the game. Custom vehicle emitters may use their own effects.", 13d, false));
        // While the files differ from the backup, the stored percent is not shown as applied.
        card.Children.Add(Text(B(d, "changed") ? "Applied amount unknown · game files changed" : "Applied: " + N(d, "percent", 100d).ToString("0") + "% · takes effect on next launch", 12d, false));
        scope.feedback = Text(B(d, "needs_update") ? "Your saved amount needs the updated smoke adjustment. Press Apply smoke amount." : B(d, "running") ? "Close EVO before applying; you can choose the amount now." : "Choose an amount, then press Apply smoke amount.", 12d, false);
        card.Children.Add(scope.feedback);
        scope.amount = Slide(card, "Smoke amount (%)", N(d, "percent", 100d), 0d, 100d, 1d, scope.bgm);
        WrapPanel bar = Bar(card);
        foreach (int a in new int[] { 0, 25, 50, 100 })
        {
            fy preset = new fy();
            preset.bgr = scope;
            preset.value = a;
            bar.Children.Add(Btn(a == 0 ? "Off" : a + "%", preset.bgs, false));
        }
        Button apply = Btn("Apply smoke amount", scope.bgn, true);
        // Apply stays disabled until the changed game files are adopted as the new default.
        apply.IsEnabled = !B(d, "changed");
        bar.Children.Add(apply);
        Button restore = Btn("Restore default", scope.bgo, false);
        restore.IsEnabled = B(d, "can_restore");
        bar.Children.Add(restore);
        bar.Children.Add(Btn("Refresh status", scope.bgp, false));
        if (B(d, "changed"))
        {
            card.Children.Add(Text("Game files changed since the backup. Adopt the current files before adjusting smoke.", 14d, false));
            bar.Children.Add(Btn("Use current files as default", scope.bgq, false));
        }
    }

    private async Task WrongWay(StackPanel parent)
    {
        StackPanel card = Card(parent, "Wrong-way warning");
        TextBlock intro = Text("Hide the red wrong-way popup on every track. EVO decides when you are going the wrong way from each track's route; this only removes the popup. Takes effect the next time a session loads.", 13d, false);
        intro.TextWrapping = TextWrapping.Wrap;
        card.Children.Add(intro);
        TextBlock state = Text("Checking...", 12d, false);
        card.Children.Add(state);
        WrapPanel bar = Bar(card);
        Func<Task> paint = null;
        // paint is declared first and assigned afterwards so the lambda can call itself again
        // after a toggle.
        paint = async () =>
        {
            Dictionary<string, object> d = await Call("hud/wrongway", null);
            bool hidden = B(d, "hidden");
            state.Text = hidden ? "Hidden on every track" : "Shown (EVO default)" + (B(d, "loader_present") ? "" : " · ACE UI App Loader is missing, so it cannot be hidden");
            bar.Children.Clear();
            bar.Children.Add(Btn(hidden ? "Show wrong-way warning" : "Hide wrong-way warning", async () =>
            {
                // This sends the opposite of the state read when the button was built.
                await Act("hud/wrongway/save", D(new object[] { "hidden", !hidden }), (hidden ? "Wrong-way warning shown" : "Wrong-way warning hidden") + " · applies when the next session loads", false);
                await paint();
            }, !hidden));
        };
        // Only the first read is guarded here. Reads started by the toggle button run outside this
        // try.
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
        // refresh refers to itself so the Refresh memory button can rerun it.
        Func<Task> refresh = null;
        refresh = async () =>
        {
            Dictionary<string, object> d = await Call("memory-saver", null);
            Dictionary<string, object> memory = Obj(Val(d, "memory", null));
            // InvariantCulture keeps the decimal point as '.', for example 12.3 GiB, whatever the
            // user's locale.
            info.Text = (B(d, "matches") ? "Memory Saver applied" : "Current graphics profile") + (B(memory, "available") ? string.Format(CultureInfo.InvariantCulture, " · Windows allocations {0:0.0} / {1:0.0} GiB · remaining {2:0.0} GiB", N(memory, "committed_gb", 0d), N(memory, "limit_gb", 0d), N(memory, "headroom_gb", 0d)) : "");
            // The low-headroom warning appears only when memory data is available and headroom is
            // below 4 GiB.
            if (B(memory, "available") && N(memory, "headroom_gb", 0d) < 4d)
            {
                info.Text += " · Low headroom: close unused apps before loading another session";
            }
            actions.Children.Clear();
            Button apply = Btn("Apply Memory Saver", async () =>
            {
                // Pending settings drafts are flushed first so unsaved edits are written before
                // the backend changes the profile.
                await FlushSettingsDrafts();
                await Act("memory-saver/apply", null, "Memory Saver applied · reopen EVO", false);
                // The whole settings view is rebuilt. If settingsRoot is null, the card's own
                // parent is used.
                await GameSettings(settingsRoot ?? parent);
            }, true);
            // Apply and restore both stay disabled while the game is running.
            apply.IsEnabled = !B(d, "running");
            actions.Children.Add(apply);
            Button restore = Btn("Restore previous graphics", async () =>
            {
                await FlushSettingsDrafts();
                await Act("memory-saver/restore", null, "Previous graphics restored; later edits preserved", false);
                await GameSettings(settingsRoot ?? parent);
            }, false);
            restore.IsEnabled = !B(d, "running") && B(d, "can_restore");
            actions.Children.Add(restore);
            actions.Children.Add(Btn("Refresh memory", refresh, false));
            if (B(d, "running"))
            {
                info.Text += " · Close EVO to apply or restore";
            }
        };
        await refresh();
    }
}
