using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using ComboBox = System.Windows.Controls.ComboBox;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using CheckBox = System.Windows.Controls.CheckBox;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;

public partial class Garage
{
    #region Cloud hosting

    /// <summary>
    /// mine is the generation token for this start. If generation moves on while it polls, the
    /// start is abandoned.
    /// </summary>
    async Task startCloudServer(int mine)
    {
        try
        {
            var settings = values();
            var current = await Call("cloud-hosting/mine", null);
            // Both running and starting count as live, so both get the confirm-and-restart path.
            var running = new[] { "running", "starting" }.Contains(S(Obj(Val(current, "lobby", null)), "phase", ""));
            if (running && MessageBox.Show(this,
                    "Apply these settings and restart your rented server? Connected drivers will need to rejoin. No extra credits are charged.",
                    "Apply server changes", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            // Mods are uploaded before the stop, so a failed upload leaves a running server
            // untouched.
            if (!await uploadMods(settings)) return;

            if (running)
            {
                status.Text = "Stopping server to apply changes…";
                await Call("cloud-hosting/stop", null);
                var stopped = false;
                // Polls once a second for up to 60 tries, about a minute. A stopping phase still
                // counts as not yet stopped.
                for (var attempt = 0; attempt < 60; attempt++)
                {
                    current = await Call("cloud-hosting/mine", null);
                    var phase = S(Obj(Val(current, "lobby", null)), "phase", "");
                    if (!new[] { "running", "starting", "stopping" }.Contains(phase))
                    {
                        stopped = true;
                        break;
                    }
                    await Task.Delay(1000);
                    // The stale-generation return skips the start, but the finally block still
                    // clears the passwords.
                    if (mine != generation) return;
                }
                if (!stopped)
                    throw new InvalidOperationException("The server is still stopping. Refresh status and start it once cleanup finishes.");
            }

            await Call("cloud-hosting/start", settings);
        }
        finally
        {
            // Runs on every exit: cancel, failed upload, timeout, stale generation or a successful
            // start.
            driverPassword.Clear();
            adminPassword.Clear();
        }
        status.Text = "Starting rented server · no extra credits charged";
        await refresh();
    }

    async Task saveMods()
    {
        await Act("cloud-hosting/save", values(), "Cloud hosting profile saved", false);
    }

    async Task stopCloudServer()
    {
        await Act("cloud-hosting/stop", null, "Server stopped · rental retained until expiry", false);
        await refresh();
    }

    async Task refreshCloud()
    {
        await refresh();
    }

    async Task testCloudServer()
    {
        await Act("cloud-hosting/selftest", null, "Cloud validation started · refresh status after a minute", false);
        await refresh();
    }

    async Task runCloudSelfTest()
    {
        await Act("cloud-hosting/selftest", null, "Validation started", false);
        await refresh();
    }
    #endregion
}
