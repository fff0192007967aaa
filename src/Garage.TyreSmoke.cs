/*
 * Builds the tyre smoke settings card from the "smoke" call, then lets the user pick a percentage
 * and apply it, restore the default, or adopt the current files, each through BackupOperation.
 * After an action, WaitForScreenAndRefresh rebuilds the card through SmokePage only while Settings
 * is shown and the panel is still under settingsBody. Otherwise the handler writes its own
 * message. ConfirmationDialog shows a blocking Yes/No box and keeps the answer in a static flag
 * that is read right afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WinSize = System.Windows.Size;
using WinColor = System.Windows.Media.Color;
using DrawColor = System.Drawing.Color;

public partial class Garage : Window
{
    async Task SmokePage(StackPanel parent)
    {
        // Generation and request are captured before the await, so a reply that arrives after the
        // user has navigated away or started a newer request is dropped instead of overwriting the
        // page.
        int mine = generation, section = settingsRequest; var r = await Call("smoke"); if (current != "Settings" || mine != generation || section != settingsRequest) return;
        parent.Children.Clear(); var p = Card(parent, "Tyre smoke");
        if (!B(r, "ok")) { p.Children.Add(Text(S(r, "error", ""), 14)); return; }
        p.Children.Add(Text("Reduce smoke density and opacity at every particle quality. Close EVO, press Apply smoke amount, then reopen the game. Custom vehicle emitters may use their own effects.", 13));
        p.Children.Add(Text(B(r, "changed") ? "Applied amount unknown · game files changed" : "Applied: " + N(r, "percent", 100).ToString("0") + "% · takes effect on next launch", 12));
        TextBlock feedback = Text(B(r, "needs_update") ? "Your saved amount needs the updated smoke adjustment. Press Apply smoke amount." : B(r, "running") ? "Close EVO before applying; you can choose the amount now." : "Choose an amount, then press Apply smoke amount.", 12);
        p.Children.Add(feedback);
        Slider amount = Slide(p, "Smoke amount (%)", N(r, "percent", 100), 0, 100, 1, null);
        // Presets only move the slider; nothing changes until Apply is pressed.
        WrapPanel row = Bar(p); foreach (int value in new[] { 0, 25, 50, 100 }) row.Children.Add(Btn(value == 0 ? "Off" : value + "%", async () => amount.Value = value));
        Button apply = Btn("Apply smoke amount", async () =>
        {
            feedback.Text = "Applying smoke amount…";
            // The slider value is rounded to a whole percent, so 37.6 is sent as 38.
            Dictionary<string, object> result = await BackupOperation(() => Call("smoke/apply", D("percent", (int)Math.Round(amount.Value))));
            // Only a non-null failed result rebuilds the shown card and returns; success or null
            // skips the rebuild and goes on to set the feedback text.
            if (await WaitForScreenAndRefresh(parent, SmokePage, () => result == null || B(result, "ok")))
            {
                return;
            }
            if (result == null || !B(result, "ok"))
            {
                // Null means BackupOperation already caught and reported an exception.
                feedback.Text = result == null ? "Could not update tyre smoke" : S(result, "error", "Close EVO first");
            }
            else
            {
                feedback.Text = "Applied to game · restart EVO to see it";
            }
        }, true);
        // Apply stays disabled while the files differ from the backup, so the current files must
        // be adopted first.
        apply.IsEnabled = !B(r, "changed"); row.Children.Add(apply);
        // A null result returns at once because the error was already shown; the status line is
        // written only when the card could not be rebuilt.
        Button restore = Btn("Restore default", async () => { Dictionary<string, object> result = await BackupOperation(() => Call("smoke/restore")); if (result == null) return; if (!await WaitForScreenAndRefresh(parent, SmokePage)) status.Text = B(result, "ok") ? "Restored EVO's default smoke" : S(result, "error", "Close EVO first"); });
        restore.IsEnabled = B(r, "can_restore"); row.Children.Add(restore); row.Children.Add(Btn("Refresh status", () => SmokePage(parent)));
        if (B(r, "changed"))
        {
            p.Children.Add(Text("Game files changed since the backup. Adopt the current files before adjusting smoke.", 14));
            // A declined dialog rebuilds the shown card and stops; a confirmed one goes on to make
            // the current files the backup default.
            row.Children.Add(Btn("Use current files as default", async () => { await ConfirmationDialog.Warning("Use current files as default", "Future changes will restore to these files.", "All backed-up changes are cleared. Self-Correcting Steering is unchanged."); if (await WaitForScreenAndRefresh(parent, SmokePage, () => ConfirmationDialog.Asked)) return; await BackupOperation(async () => { Dictionary<string, object> result = await Call("backup/default"); if (!await WaitForScreenAndRefresh(parent, SmokePage)) status.Text = B(result, "ok") ? "Current files are now the default" : S(result, "error", "Close EVO first"); }); }));
        }
    }

    /// <summary>
    /// Like BackupOperation, and gives the operation's result; a failure goes to the status line
    /// and gives null.
    /// </summary>
    async Task<T> BackupOperation<T>(Func<Task<T>> operation)
    {
        // If the operation throws, this default is returned, which is null for reference types.
        T result = default(T);
        // The result is stored through the closure because the lambda passed here returns no
        // value.
        try { await BackupOperation(async () => { result = await operation(); }); }
        catch (Exception ex) { Error(ex); }
        return result;
    }

    /// <summary>
    /// Unless proceed holds, rebuilds the section with build while its panel is still the one shown
    /// and answers true, so the caller stops there; false when the caller goes on itself.
    /// </summary>
    async Task<bool> WaitForScreenAndRefresh(StackPanel parent, Func<StackPanel, Task> build, Func<bool> proceed = null)
    {
        // When proceed holds, the caller handles the outcome itself.
        if (proceed != null && proceed()) return false;
        // A panel that is no longer under settingsBody means a different screen is shown, so no
        // rebuild is done.
        if (current != "Settings" || parent.Parent != settingsBody) return false;
        await build(parent);
        return true;
    }

    /// <summary>A Yes/No warning; Asked tells whether the last one was confirmed.</summary>
    static class ConfirmationDialog
    {
        /// <summary>
        /// One static flag is shared by every dialog and keeps only the latest answer.
        /// </summary>
        public static bool Asked;
        public static Task Warning(string title, string message, string detail)
        {
            // MessageBox.Show blocks until answered, so Asked is set before the already-completed
            // task is returned.
            Asked = MessageBox.Show(message + "\n\n" + detail, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            return Task.FromResult(0);
        }
    }
}
