/*
 * Builds the "on this PC" half of the server hosting page in the Garage window. It fetches the
 * "hosting" data once, then shows setup status, folder controls and the server profile list beside
 * an editing pane. A HostingScope holds that data and the created controls, so the button handlers
 * and the periodic status poll all read the same list selection. When hostOnThisPC is false, the
 * VPS page is built instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Web.Script.Serialization;
using System.Windows.Interop;

public partial class Garage : Window
{
    // ------------------------------------------------- hosting (managed server)
    async Task InstallServer()
    {
        await this.Act("hosting/setup", D("action", "install"), "Steam opened; install the server tool then Refresh", false);
    }

    /// <summary>
    /// Re-navigating to the current page reruns the whole page builder, so the setup and profile
    /// data are fetched fresh.
    /// </summary>
    async Task RefreshPage() { await this.Navigate(this.current); }

    async Task OpenServerLogs() { await this.Act("hosting/setup", D("action", "logs"), "Log folder opened", false); }

    async Task HostingPage(int mine)
    {
        // The tabs go through ShowLocalHosting / ShowVpsHosting, which set hostOnThisPC and open Host again;
        // the VPS half is built instead of this one while hostOnThisPC is false.
        WrapPanel tabs = this.Bar(this.page);
        tabs.Children.Add(this.Btn("On VPS", this.ShowVpsHosting, !this.hostOnThisPC));
        tabs.Children.Add(this.Btn("On this PC", this.ShowLocalHosting, this.hostOnThisPC));
        if (!this.hostOnThisPC) { await this.CloudServerPage(mine); return; }
        HostingScope scope = new HostingScope();
        scope.owner = this;
        scope.d = await this.Call("hosting", null);
        // The generation counter changes when the user navigates away during the await; the stale
        // build then stops before adding content, though the tab bar above is already on the page.
        if (mine != this.generation) return;
        this.page.Children.Add(this.Text("Server hosting", 24, true));
        scope.setup = Obj(Val(scope.d, "setup", null));
        // A ready installation gets a plain section, while a missing one gets a prominent card;
        // the same panel shows the install directory if ready, or the setup error otherwise.
        StackPanel setupPanel = B(scope.setup, "ready") ? (StackPanel) this.Section(this.page, "Server installation").Content : this.Card(this.page, "Set up the dedicated server");
        setupPanel.Children.Add(this.Text(B(scope.setup, "ready") ? S(scope.setup, "directory", "") : S(scope.setup, "error", ""), 13, false));
        { WrapPanel w = this.Bar(setupPanel); w.Children.Add(this.Btn("Install / manage in Steam", this.InstallServer, true)); w.Children.Add(this.Btn("Refresh", this.RefreshPage)); w.Children.Add(this.Btn("Open log folder", this.OpenServerLogs)); w.Children.Add(this.Btn("Official setup guide", scope.OpenGuide)); }
        // The folder box starts with the currently known directory, so an unchanged "Use folder"
        // resubmits the same path.
        scope.folder = this.Input("Dedicated server folder", S(scope.setup, "directory", ""), false);
        this.Field(setupPanel, "Use an existing server installation", scope.folder, 650);
        this.Bar(setupPanel).Children.Add(this.Btn("Use folder", scope.UseFolder));
        StackPanel left = new StackPanel();
        scope.right = new StackPanel();
        this.page.Children.Add(this.Split(left, scope.right, 340));
        scope.list = new ListBox { MinHeight = 150, MaxHeight = 500 };
        left.Children.Add(scope.list);
        List<Dictionary<string, object>> rows = Rows(scope.d, "profiles");
        // Each profile row becomes a Choice labelled by its name and carrying the row dictionary
        // itself, which GetSelectedProfile later returns.
        scope.list.ItemsSource = rows.Select(delegate(Dictionary<string, object> x) { return new Choice(x, S(x, "name", ""), x); }).ToList();
        scope.edit = scope.Edit;
        this.Bar(left).Children.Add(this.Btn("+ New server", scope.AddServer, true));
        scope.list.SelectionChanged += scope.OnProfileSelected;
        WrapPanel actions = this.Bar(left);
        scope.selectedProfile = scope.GetSelectedProfile;
        actions.Children.Add(this.Btn("Start server", scope.StartServer, true));
        actions.Children.Add(this.Btn("Stop server", scope.StopServer));
        actions.Children.Add(this.Btn("Delete profile", scope.DeleteProfile));
        scope.state = this.Text("", 12, false);
        left.Children.Add(scope.state);
        scope.log = this.Input("Server log", "", true);
        scope.log.IsReadOnly = true;
        scope.log.Height = 210;
        left.Children.Add(scope.log);
        // The poll is registered before anything is selected; PollStatus simply returns while the
        // list has no selection.
        this.Poll(scope.PollStatus, 3);
        // SelectionChanged is already hooked up above, so selecting the first profile here also
        // runs OnProfileSelected to fill the right pane.
        if (scope.list.Items.Count > 0) scope.list.SelectedIndex = 0;
    }


    private sealed partial class HostingScope
    {
        public Garage owner;
        public Dictionary<string, object> d;
        public Dictionary<string, object> setup;
        public StackPanel right;
        public TextBox folder;
        public ListBox list;
        public Func<Dictionary<string, object>, Task> edit;
        public Func<Dictionary<string, object>> selectedProfile;
        public TextBlock state;
        public TextBox log;

        /// <summary>
        /// Returns null when nothing is selected, so callers must handle a missing profile.
        /// </summary>
        public Dictionary<string, object> GetSelectedProfile() { return (this.list.SelectedItem as Choice)?.Data; }

        public async Task OpenGuide() { await this.owner.Act("hosting/setup", D("action", "guide", "directory", S(this.setup, "directory", "")), "Setup guide opened", false); }

        public async Task PollStatus()
        {
            Choice item = this.list.SelectedItem as Choice;
            if (item == null) return;
            Dictionary<string, object> h = await this.owner.Call("hosting", null);
            // States are matched to the selected profile by id; if none matches, an empty
            // dictionary yields blank fields rather than an error, giving text like " ·  ".
            Dictionary<string, object> s = Rows(h, "states").FirstOrDefault(delegate(Dictionary<string, object> x) { return S(x, "id", "") == S(item.Data, "id", ""); }) ?? D();
            this.state.Text = S(s, "phase", "") + " · " + S(s, "local_address", "") + " " + S(s, "error", "");
            // A second request fetches the log by profile id, and each poll replaces the whole log
            // text.
            this.log.Text = S(await this.owner.Call("hosting/log", D("id", S(item.Data, "id", ""))), "text", "");
        }
    }

}
