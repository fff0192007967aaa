/*
 * Builds the whole main window in code. The constructor loads Theme.xaml from beside the
 * executable and applies the saved colour scheme. It then lays out a header with the logo and
 * Account button, a left navigation column built from Sections, a section bar and a scrolling page
 * area, a drive action strip, and a footer with status text, Presets and a hidden update button.
 * Once the window has loaded, BootstrapPlatform runs and then Drive is shown. Dropped files go to
 * ImportDroppedFiles. The many draft, filter and selection fields hold per-page state that
 * page-building methods share across navigations. On close, saving handlers run first, then
 * registered cleanups and disposal of the bridge.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;

public partial class Garage : Window {
    /// <summary>
    /// Native DWM entry point that sets an attribute on a window handle; the int it returns is an
    /// HRESULT, not a success flag.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int length);

    const string DiscordUrl = "https://discord.gg/EXAMPLE";

    Bridge bridge;
    Button updateButton;
    /// <summary>
    /// Starts true, so IsLocked locks nothing and the close prompt never appears until something
    /// sets this to false.
    /// </summary>
    bool entitled = true;
    /// <summary>
    /// While set, Cars and Tracks stay reachable for a user who is not entitled (see IsLocked).
    /// </summary>
    bool pickingContent;
    Dictionary<string, object> subscriptionInfo = new Dictionary<string, object>();
    bool updateReady, updateQueued, updateBusy;
    StackPanel page;
    StackPanel driveAction;
    ScrollViewer pageScroll;
    TextBlock status;
    WrapPanel nav, sectionNav;
    Button presetsButton, accountButton;
    string current = "Drive";
    string driveSection = "Session";
    int generation;
    bool closing;
    Exception navigationError;
    Dictionary<string, object> pick = new Dictionary<string, object>();
    Dictionary<string, object> driveData;
    /// <summary>
    /// Raised to 40 * 1024 * 1024 = 41,943,040 characters, well above the serializer's default
    /// limit, so large payloads deserialize without a length exception.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 40 * 1024 * 1024 };
    /// <summary>
    /// Run once each, in the order they were added, when the window is Closed.
    /// </summary>
    readonly List<Action> cleanups = new List<Action>();
    readonly Stopwatch startup = Stopwatch.StartNew();
    readonly Dictionary<string, SolidColorBrush> paletteBrushes = new Dictionary<string, SolidColorBrush>();
    string colourScheme = "carbon";
    Task<Dictionary<string, object>> lobbyPrefetch;
    StackPanel settingsBody;
    int settingsRequest;
    int cameraPageRequest;
    Action stopCameraPage;
    string settingsSection = "Garage", challengeCategory = "community", challengeId = "";
    PaintSurface draftPaint;
    string draftModel = "", draftBatch = "", draftName = "", draftProject = "";
    bool draftDirty;
    Dictionary<string, object> driveAssistDraft = new Dictionary<string, object>();
    Dictionary<string, object> driveGearingDraft = new Dictionary<string, object>();
    string browserCarKey = "", browserTrackKey = "";
    /// <summary>
    /// Initial and maximum count of 2, so at most two catalogue preview loads can hold it at once;
    /// others wait.
    /// </summary>
    readonly SemaphoreSlim catalogPreviews = new SemaphoreSlim(2, 2);
    string selectedBackup = "", historySelection = "";
    bool backupBusy;
    string lobbyQuery = "", lobbyTrackFilter = "", lobbyCarFilter = "", lobbySort = "players", lobbySelectedAddress = "";
    bool lobbyHasPlayers, lobbyOpenSlots, lobbyNoPassword, lobbyMissingOnly, lobbyLowPing, lobbyHideGarage;
    Dictionary<string, object> lobbyData;
    readonly Dictionary<string, string> settingsDrafts = new Dictionary<string, string>();
    /// <summary>
    /// Starts as an already-completed task, so awaiting it before any flush has been scheduled
    /// returns immediately.
    /// </summary>
    Task settingsDraftFlush = Task.FromResult(0);
    DispatcherTimer settingsDraftTimer;
    bool savingBeforeClose;
    Action settingsDraftSaved;
    string savedDrivePreferences = "";
    string selectedSettingsPreset = "";
    bool hostOnThisPC;

    public Garage() {
        Title = "EVO Garage"; Width = 1100; Height = 760; MinWidth = 760; MinHeight = 540;
        UseLayoutRounding = true; SnapsToDevicePixels = true;
        // If both capture flags are passed, the tiny size wins because it is applied second.
        if (Environment.GetCommandLineArgs().Contains("--capture-small")) { Width = 960; Height = 720; }
        if (Environment.GetCommandLineArgs().Contains("--capture-tiny")) { Width = 800; Height = 620; }
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Read synchronously in the constructor; a missing or invalid Theme.xaml throws here and
        // the window is never created.
        using (var theme = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Theme.xaml"))) {
            Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Load(theme));
        }
        // The saved scheme is applied before the first Brush lookup, so the initial foreground
        // comes from that scheme.
        ApplyColourScheme(SavedColourScheme()); Foreground = Brush("Fg"); FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
        // The native handle exists only from SourceInitialized on, so the title bar colour cannot
        // be set any earlier.
        SourceInitialized += delegate { UpdateTitleBarColour(); };

        var root = new DockPanel { Margin = new Thickness(12, 8, 12, 8) };
        Content = new Border { Child = root };
        var header = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 10), BorderThickness = new Thickness(1) };
        // Resource references rather than fixed brushes, so the header repaints when the named
        // resources are replaced later.
        header.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        header.SetResourceReference(Border.BorderBrushProperty, "Line");
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var bar = new DockPanel(); header.Child = bar;
        var logo = new Border { Height = 42, Width = 76, CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "EVO Garage" };
        var assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
        var logoFile = Path.Combine(assets, "logo-header.png");
        var iconFile = Path.Combine(assets, "EVOGarage.ico");
        // OnLoad decodes the whole file at creation, so the .ico is not held open after this line.
        if (File.Exists(iconFile)) Icon = BitmapFrame.Create(new Uri(iconFile), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        AutomationProperties.SetName(logo, "EVO Garage");
        if (File.Exists(logoFile)) {
            logo.Background = new ImageBrush(LoadImage(logoFile)) { Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        } else {
            // NaN means auto width, letting the text fallback size the border instead of the fixed
            // 76 pixels.
            logo.Width = double.NaN;
            var fallback = Text("EVO Garage", 17, true);
            fallback.Margin = new Thickness(6, 0, 0, 0);
            logo.Child = fallback;
        }
        nav = new WrapPanel { Orientation = Orientation.Vertical };
        var navPane = new StackPanel { Width = 124, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(navPane, Dock.Left); navPane.Children.Add(nav);

        // Docked right and added before the logo; the logo is added last to the bar, so it takes
        // the remaining space.
        accountButton = Btn("Account", async delegate { await ShowAccount(); });
        accountButton.Margin = new Thickness(14, 0, 0, 0);
        accountButton.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(accountButton, Dock.Right);
        bar.Children.Add(accountButton);

        // For each entry, the first element is the button label and the second is the page a plain
        // click opens. The context menu lists every element from the second onward, each opening
        // its own page.
        foreach (var s in Sections) {
            var target = s[1];
            var button = Btn(s[0], async delegate { await Show(target); });
            button.Content = IconLabel(s[0], s[0]);
            button.Width = 124; button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Style = (Style)Resources["Navigation"]; button.Tag = s[0];
            button.ContextMenu = new ContextMenu();
            foreach (var p in s.Skip(1)) button.ContextMenu.Items.Add(MenuAction(p, async delegate { await Show(p); }, p));
            button.Margin = new Thickness(0, 0, 0, 4);
            nav.Children.Add(button);
        }
        sectionNav = new WrapPanel { Margin = new Thickness(4, 0, 4, 6) };
        bar.Children.Add(logo);
        status = Text("Opening EVO Garage…", 12, false); status.Foreground = Brush("Dim");
        status.Margin = new Thickness(4, 6, 4, 0); status.TextWrapping = TextWrapping.NoWrap; status.TextTrimming = TextTrimming.CharacterEllipsis;
        var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        presetsButton = Btn("Presets", async delegate { await ShowPresets(); });
        presetsButton.MinWidth = 108; presetsButton.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(presetsButton, Dock.Right);
        footer.Children.Add(presetsButton);

        updateButton = Btn("Restart to update", async delegate { await RestartForUpdate(); }, true);
        updateButton.Visibility = Visibility.Collapsed;
        updateButton.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(updateButton, Dock.Right);
        footer.Children.Add(updateButton);
        // Added last to the footer, so the status text fills the space left of the right-docked
        // buttons and trims with an ellipsis instead of wrapping.
        footer.Children.Add(status);
        // Added after the header and footer, so the navigation column spans only the height
        // between them; shell, added next, fills the rest.
        root.Children.Add(navPane);
        page = new StackPanel { Margin = new Thickness(4, 0, 4, 2) };
        var shell = new DockPanel(); root.Children.Add(shell);
        DockPanel.SetDock(sectionNav, Dock.Top); shell.Children.Add(sectionNav);
        driveAction = new StackPanel { Margin = new Thickness(4, 6, 4, 0) };
        DockPanel.SetDock(driveAction, Dock.Bottom); shell.Children.Add(driveAction);
        // With horizontal scrolling disabled, page width is bounded by the viewport, so wrapping
        // panels and text wrap instead of growing sideways.
        pageScroll = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        shell.Children.Add(pageScroll);
        AllowDrop = true;
        DragOver += delegate(object s, DragEventArgs e) {
            // Only file drops are offered, and only as a copy; any other data shows the no-drop
            // cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += async delegate(object s, DragEventArgs e) {
            // A drop with no file list becomes an empty array rather than null.
            var paths = (string[])(e.Data.GetData(DataFormats.FileDrop) ?? new string[0]);
            // The import starts and Handled is set before the first await, while the routed event
            // is still being raised; setting it after awaiting would be too late to take effect.
            var task = ImportDroppedFiles(paths);
            e.Handled = true;
            await task;
        };
        // Drive is shown after BootstrapPlatform, which reports its own failures, so Drive opens even
        // after a failed start.
        Loaded += async delegate { await BootstrapPlatform(); await Show("Drive"); };
        // Starts saving any pending settings draft; this handler never sets e.Cancel.
        Closing += async delegate(object s, System.ComponentModel.CancelEventArgs e) {
            await SavePendingSettingsDraft();
        };
        // Asks only when there are unsaved draft changes and the user is not entitled. Choosing No
        // closes without saving; Yes followed by a failed persist cancels the close.
        Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
            if (draftDirty && !entitled
                && MessageBox.Show("Save this pinned setup to your account before closing?", "Save setup",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                if (!PersistUnlockedDraft()) e.Cancel = true;
        };
        // Holds the close while settings drafts or drive preferences are still being saved.
        Closing += OnClosing;
        // The draft timer is stopped before cleanups run and the bridge is disposed, so no further
        // ticks reach a torn-down window.
        Closed += delegate {
            closing = true;
            if (settingsDraftTimer != null) settingsDraftTimer.Stop();
            foreach (var cleanup in cleanups) cleanup();
            if (bridge != null) bridge.Dispose();
        };
    }

    /// <summary>
    /// Example for a user who is not entitled: Drive and Account are open; Cars is open only while
    /// pickingContent is true; a page such as Presets is locked. When entitled, every page is open.
    /// </summary>
    bool IsLocked(string name) { return !entitled && name != "Drive" && name != "Account"
        && (name != "Cars" && name != "Tracks" || !pickingContent); }
}
