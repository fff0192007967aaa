/*
 * Wires WPF buttons, menu items and a checkbox to async actions, sending any exception to
 * this.Error so it does not escape the async void handlers. Buttons and menu items are disabled
 * while their action runs, which blocks repeated clicks from starting it again. BindSyncCheckBox
 * runs the same action on both checkbox transitions and returns a wrapped go for the caller to
 * invoke.
 */
using System;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Media.Effects;
using System.Windows.Interop;

public partial class Garage : Window
{
    private void BindButton(Button b, Func<System.Threading.Tasks.Task> action)
    {
        b.Click += async (s, e) =>
        {
            // Disabled before the await so a second click during the action is ignored; the
            // finally re-enables it even after an error.
            b.IsEnabled = false;
            try
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    this.Error(ex);
                }
            }
            finally
            {
                b.IsEnabled = true;
            }
        };
    }

    private void BindMenuItem(MenuItem item, Func<System.Threading.Tasks.Task> action)
    {
        item.Click += async (s, e) =>
        {
            // Same disable-during-run pattern as BindButton, applied to a menu item.
            item.IsEnabled = false;
            try
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    this.Error(ex);
                }
            }
            finally
            {
                item.IsEnabled = true;
            }
        };
    }

    private Func<System.Threading.Tasks.Task> BindSyncCheckBox(CheckBox syncCheckbox, Func<System.Threading.Tasks.Task> run, Func<System.Threading.Tasks.Task> go)
    {
        // Captured flag shared by both handlers below; Checked sets it, and a dispatcher callback
        // queued behind the current event clears it.
        bool fromChecked = false;

        syncCheckbox.Checked += async (s, e) =>
        {
            // While syncingMode is set, check changes do not trigger run.
            if (this.syncingMode) return;
            fromChecked = true;
            this.Dispatcher.BeginInvoke(new Action(() => { fromChecked = false; }));
            try
            {
                await run();
            }
            catch (Exception ex)
            {
                this.Error(ex);
            }
        };

        syncCheckbox.Unchecked += async (s, e) =>
        {
            if (this.syncingMode) return;
            // An Unchecked arriving before the queued reset runs is skipped once, so a Checked
            // followed at once by Unchecked calls run only once.
            if (fromChecked)
            {
                fromChecked = false;
                return;
            }
            try
            {
                await run();
            }
            catch (Exception ex)
            {
                this.Error(ex);
            }
        };

        // Errors from go are reported here, as the handlers above report run's.
        return async () =>
        {
            try
            {
                await go();
            }
            catch (Exception ex)
            {
                this.Error(ex);
            }
        };
    }
}
