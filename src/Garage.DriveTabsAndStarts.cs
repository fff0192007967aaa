/*
 * Switches the garage's drive page between its Session, Tuning and Assists sections and starts the
 * flows that navigate to Drive, Cars, Online lobbies or Tracks. Pick records the chosen section on
 * the garage, shows only that section's panel, and loads Tuning or Assists on first open. Loading
 * flags stop a second load from starting while one is still being awaited. After a failure, a
 * still-current page shows the error message and a retry button in that panel. The start methods
 * clear keyboard focus before navigating, and the Cars and Tracks starts also set pickingContent.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web.Script.Serialization;

public partial class Garage : System.Windows.Window
{
    private sealed partial class DriveSectionTab
    {
        public async void Pick()
        {
            // A pick from a closure whose mine no longer matches page.garage.generation is stale and is
            // ignored.
            if (page.mine != page.garage.generation) {
                return;
            }
            page.garage.driveSection = section;
            page.session.Visibility = (section == "Session") ? Visibility.Visible : Visibility.Collapsed;
            page.tuning.Visibility = (section == "Tuning") ? Visibility.Visible : Visibility.Collapsed;
            page.assists.Visibility = (section == "Assists") ? Visibility.Visible : Visibility.Collapsed;
            // tuningLoaded is set only after loadTuning succeeds, so a failed load leaves the
            // section loadable again on a later pick.
            if (section == "Tuning" && !page.tuningLoaded && !page.tuningLoading) {
                page.tuningLoading = true;
                page.tuning.Children.Add(page.garage.Text("Loading tuning…", 13, false));
                try {
                    await page.loadTuning();
                    page.tuningLoaded = true;
                } catch (Exception e) {
                    // The generation is checked again because it may have changed during the
                    // await, and a stale page must not touch the panel.
                    if (page.mine == page.garage.generation) {
                        page.tuning.Children.Clear();
                        page.tuning.Children.Add(page.garage.Text(e.Message, 14, false));
                        page.tuning.Children.Add(page.garage.Btn("Retry tuning", RetryTuning, false));
                    }
                } finally {
                    // The flag is cleared on both success and failure so that a retry can start.
                    page.tuningLoading = false;
                }
            }
            if (section == "Assists" && !page.assistsLoaded && !page.assistsLoading) {
                page.assistsLoading = true;
                try {
                    // The awaited result becomes assistsLoaded, so a false result lets the next
                    // pick of Assists load it again.
                    page.assistsLoaded = await page.garage.AssistsPage(page.assists, page.mine);
                } catch (Exception ex) {
                    if (page.mine == page.garage.generation) {
                        page.assists.Children.Clear();
                        page.assists.Children.Add(page.garage.Text(ex.Message, 14, false));
                        page.assists.Children.Add(page.garage.Btn("Retry loading assists", RetryAssists, false));
                        page.garage.Error(ex);
                    }
                } finally {
                    page.assistsLoading = false;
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
