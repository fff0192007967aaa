using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web.Script.Serialization;

public partial class Garage : System.Windows.Window
{
    private sealed partial class bq
    {
        public async void Pick()
        {
            // A pick from a closure whose mine no longer matches afh.generation is stale and is
            // ignored.
            if (agn.mine != agn.afh.generation) {
                return;
            }
            agn.afh.driveSection = section;
            agn.session.Visibility = (section == "Session") ? Visibility.Visible : Visibility.Collapsed;
            agn.tuning.Visibility = (section == "Tuning") ? Visibility.Visible : Visibility.Collapsed;
            agn.assists.Visibility = (section == "Assists") ? Visibility.Visible : Visibility.Collapsed;
            // The loading flag stops a second pick from starting another load while the first is
            // still awaited.
            if (section == "Tuning" && !agn.tuningLoaded && !agn.tuningLoading) {
                agn.tuningLoading = true;
                agn.tuning.Children.Add(agn.afh.Text("Loading tuning…", 13, false));
                try {
                    await agn.loadTuning();
                    // Set only after success, so a failed load leaves the page eligible for retry.
                    agn.tuningLoaded = true;
                } catch (Exception e) {
                    // Rechecked after the await, since the generation may have moved on while
                    // loading.
                    if (agn.mine == agn.afh.generation) {
                        agn.tuning.Children.Clear();
                        agn.tuning.Children.Add(agn.afh.Text(e.Message, 14, false));
                        agn.tuning.Children.Add(agn.afh.Btn("Retry tuning", agp, false));
                    }
                } finally {
                    // Cleared in finally, so a failure doesn't block the retry button.
                    agn.tuningLoading = false;
                }
            }
            if (section == "Assists" && !agn.assistsLoaded && !agn.assistsLoading) {
                agn.assistsLoading = true;
                try {
                    // A false result leaves the page unloaded, so the next pick loads again.
                    agn.assistsLoaded = await agn.afh.AssistsPage(agn.assists, agn.mine);
                } catch (Exception ex) {
                    if (agn.mine == agn.afh.generation) {
                        agn.assists.Children.Clear();
                        agn.assists.Children.Add(agn.afh.Text(ex.Message, 14, false));
                        agn.assists.Children.Add(agn.afh.Btn("Retry loading assists", agq, false));
                        agn.afh.Error(ex);
                    }
                } finally {
                    agn.assistsLoading = false;
                }
            }
        }
    }

    public async void Record()
    {
        await Navigate("Drive");
    }

    public async Task StartClosed()
    {
        Keyboard.ClearFocus();
        pickingContent = true;
        await Navigate("Cars");
    }

    public async Task StartOpen()
    {
        Keyboard.ClearFocus();
        await Navigate("Online lobbies");
    }

    public async Task StartTrackDay()
    {
        Keyboard.ClearFocus();
        pickingContent = true;
        await Navigate("Tracks");
    }
}
