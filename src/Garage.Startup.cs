/*
 * Runs the Garage window's platform startup, hooked to its close and to subscription state.
 * BootstrapPlatform creates the bridge, sends "hello", loads the cached subscription, then sets
 * the account button, lobbies, update checks and news badge in that order. With --capture-ui it
 * visits one page or twelve, saving a PNG of each and writing scroll and layout measurements to
 * layout-checks.txt. RefreshEntitlement dims locked navigation buttons and reloads the current
 * page when access changes. ApplyUpdateOnClose holds back the first close so a ready update can be
 * applied before the window goes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;

public partial class Garage : Window {
  async Task BootstrapPlatform() {
    // The bridge must exist before any Call, so it is created first and greeted before any other
    // request.
    try {
      bridge = new Bridge ();
      await Call ("hello");
      await RefreshEntitlement(true);
      await UpdateAccountButton();
      PrefetchLobbies();
      // Capture runs skip update checks.
      if (!Environment.GetCommandLineArgs().Contains("--capture-ui")) {
        StartUpdateChecks();
      }

      RefreshNewsBadge();
      if (Environment.GetCommandLineArgs().Contains("--capture-ui")) {
        string[] args = Environment.GetCommandLineArgs();
        // Substring(15) drops the 15-character prefix, so "--capture-page=Cars" gives "Cars"; with
        // no such argument the page is Drive.
        string pageArg = args.FirstOrDefault((string item) => item.StartsWith ("--capture-page=", StringComparison.Ordinal));
        string[] pages;
        // --capture-dashboard wins over --capture-page and captures all twelve pages.
        if (args.Contains("--capture-dashboard")) {
          pages = new string[12]
          {
            "Drive",
            "Cars",
            "Tracks",
            "Store",
            "Online lobbies",
            "Host",
            "Garage preferences",
            "Drift camera",
            "Game settings",
            "Session History",
            "Session presets",
            "Backup & Restore"
          };
        } else {
          pages = new string[1]
          {
            (pageArg == null) ? "Drive" : pageArg.Substring (15)
          };
        }

        List<string> checks = new List<string> ();
        foreach (string pageName in pages) {
          await Navigate (pageName);
          // The fixed 2.4 second wait lets the page load before navigationError is checked and the
          // window is drawn.
          await Task.Delay (2400);
          if (navigationError != null) {
            throw navigationError;
          }

          // Queuing at Render priority lets pending layout run before the bitmap is taken.
          await Dispatcher.InvokeAsync(RefreshLayout, DispatcherPriority.Render);

          // The window's size is cut to whole pixels and drawn at 96 DPI.
          RenderTargetBitmap bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96.0, 96.0, PixelFormats.Pbgra32);
          bitmap.Render(this);
          PngBitmapEncoder encoder = new PngBitmapEncoder();
          encoder.Frames.Add(BitmapFrame.Create(bitmap));
          // "Online lobbies" becomes "Dashboard-Online-lobbies.png"; single-page runs all write
          // Garage-preview.png.
          string fileName = args.Contains("--capture-dashboard") ? "Dashboard-" + pageName.Replace(" ", "-") + ".png" : "Garage-preview.png";
          using (FileStream stream = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName))) {
            encoder.Save(stream);
          }

          checks.Add(pageName + ": viewport=" + pageScroll.ViewportWidth.ToString("0") + "x" + pageScroll.ViewportHeight.ToString("0")
            + ", content=" + pageScroll.ExtentWidth.ToString("0") + "x" + pageScroll.ExtentHeight.ToString("0")
            + ", horizontal=" + pageScroll.ScrollableWidth.ToString("0") + ", vertical=" + pageScroll.ScrollableHeight.ToString("0"));

          // Only Drive lists each child's height, looking one level into a Border whose child is a
          // StackPanel.
          if (pageName == "Drive") {
            foreach (FrameworkElement child in page.Children) {
              checks.Add(child.GetType().Name + " " + child.ActualHeight.ToString("0"));
              Border border = child as Border;
              StackPanel stack = (border == null) ? null : border.Child as StackPanel;
              if (stack != null) {
                foreach (FrameworkElement item in stack.Children) {
                  checks.Add("  " + item.GetType().Name + " " + item.Visibility + " " + item.ActualHeight.ToString("0"));
                }
              }
            }
          }
        }

        // The file is written only after every page succeeds; a throw jumps to the catch below.
        File.WriteAllLines (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "layout-checks.txt"), checks);
        if (args.Contains("--capture-exit")) {
          Close();
          return;
        }
      }

      if (Environment.GetCommandLineArgs().Contains("--verify-ui")) {
        await VerifyUI();
        await VerifyNativeUi();
      }
    } catch (Exception ex) {
      // Reported here, so Drive still opens after a failed start.
      Error(ex);
    }
  }

  private async void ApplyUpdateOnClose(object sender, CancelEventArgs e) {
    // After the first pass sets updateQueued, the Close call below goes through unblocked.
    if (e.Cancel || !updateReady || updateQueued) {
      return;
    }

    e.Cancel = true;
    updateQueued = true;
    // A failed apply is ignored so the window still closes.
    try {
      await Call("update/apply", D("relaunch", false));
    } catch (InvalidOperationException) {
    }

    Close();
  }

  private async Task RefreshEntitlement(bool cached) {
    // If the request fails, the user is treated as signed out and inactive.
    try {
      subscriptionInfo = await Call("account/subscription", D("cached", cached));
    } catch (InvalidOperationException) {
      subscriptionInfo = D("signed_in", false, "active", false);
    }

    bool wasEntitled = entitled;
    entitled = B(subscriptionInfo, "active");
    // Drive stays fully visible; every other button drops to 0.55 opacity without entitlement.
    foreach (WpfButton wpfButton in nav.Children) {
      wpfButton.Opacity = (entitled || Convert.ToString(wpfButton.Tag) == "Drive") ? 1.0 : 0.55;
    }

    // Reloading happens only when access changed and a page is already shown.
    if (wasEntitled != entitled && page.Children.Count > 0) {
      await Navigate(current);
    }
  }

  private async Task RenewSubscription() {
    await Call("account/renew");
    // Uncached here, so the renewal shows up right away.
    await RefreshEntitlement(false);
    status.Text = "Subscription renewed";
    await Navigate(current);
  }

  private async Task GoAccount() {
    await Navigate("Account");
  }

  private async Task GoDrive() {
    await Navigate("Drive");
  }
}
