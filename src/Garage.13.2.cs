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
        await this.Act("hosting/setup", D(new object[] { "action", "install" }), "Steam opened; install the server tool then Refresh", false);
    }

    async Task RefreshPage() { await this.Navigate(this.current); }

    async Task OpenServerLogs() { await this.Act("hosting/setup", D(new object[] { "action", "logs" }), "Log folder opened", false); }

    async Task HostingPage(int mine)
    {
        HostingScope scope = new HostingScope();
        scope.owner = this;
        scope.d = await this.Call("hosting", null);
        // The page load awaited a call; if another navigation started meanwhile the generation
        // moved on, so this stale load stops before adding anything to the page.
        if (mine != this.generation) return;
        this.page.Children.Add((UIElement) this.Text("Server hosting", 24, true));
        scope.setup = Obj(Val(scope.d, "setup", null));
        // A ready installation gets a plain section showing its folder; otherwise a setup card
        // shows the reported error.
        StackPanel sa = B(scope.setup, "ready") ? (StackPanel) this.Section(this.page, "Server installation").Content : this.Card(this.page, "Set up the dedicated server");
        sa.Children.Add((UIElement) this.Text(B(scope.setup, "ready") ? S(scope.setup, "directory", "") : S(scope.setup, "error", ""), 13, false));
        { WrapPanel w = this.Bar(sa); w.Children.Add((UIElement) this.Btn("Install / manage in Steam", new Func<Task>(this.InstallServer), true)); w.Children.Add((UIElement) this.Btn("Refresh", new Func<Task>(this.RefreshPage))); w.Children.Add((UIElement) this.Btn("Open log folder", new Func<Task>(this.OpenServerLogs))); w.Children.Add((UIElement) this.Btn("Official setup guide", new Func<Task>(scope.OpenGuide))); }
        scope.folder = this.Input("Dedicated server folder", S(scope.setup, "directory", ""), false);
        this.Field(sa, "Use an existing server installation", scope.folder, 650);
        this.Bar(sa).Children.Add((UIElement) this.Btn("Use folder", new Func<Task>(scope.UseFolder)));
        StackPanel left = new StackPanel();
        scope.right = new StackPanel();
        this.page.Children.Add((UIElement) this.Split(left, scope.right, 340));
        scope.list = new ListBox { MinHeight = 150, MaxHeight = 500 };
        left.Children.Add((UIElement) scope.list);
        List<Dictionary<string, object>> rows = Rows(scope.d, "profiles");
        scope.list.ItemsSource = rows.Select(delegate(Dictionary<string, object> x) { return new Choice(x, S(x, "name", "")); }).ToList();
        scope.edit = new Func<Dictionary<string, object>, Task>(scope.Edit);
        this.Bar(left).Children.Add((UIElement) this.Btn("+ New server", new Func<Task>(scope.AddServer), true));
        scope.list.SelectionChanged += scope.OnProfileSelected;
        WrapPanel actions = this.Bar(left);
        scope.selectedProfile = new Func<Dictionary<string, object>>(scope.GetSelectedProfile);
        actions.Children.Add((UIElement) this.Btn("Start server", new Func<Task>(scope.StartServer), true));
        actions.Children.Add((UIElement) this.Btn("Stop server", new Func<Task>(scope.StopServer)));
        actions.Children.Add((UIElement) this.Btn("Delete profile", new Func<Task>(scope.DeleteProfile)));
        scope.state = this.Text("", 12, false);
        left.Children.Add((UIElement) scope.state);
        scope.log = this.Input("Server log", "", true);
        scope.log.IsReadOnly = true;
        scope.log.Height = 210;
        left.Children.Add((UIElement) scope.log);
        this.Poll(new Func<Task>(scope.PollStatus), 3);
        // Selecting after the poll and handlers are wired lets the first profile load through the
        // normal selection path.
        if (scope.list.Items.Count > 0) scope.list.SelectedIndex = 0;
    }

    private sealed partial class HostingScope
    {
        public async Task PollStatus()
        {
            // Polling does nothing until a profile is selected; the last line of HostingPage
            // selects the first one when the list is not empty.
            Choice item = this.list.SelectedItem as Choice;
            if (item == null) return;
            Dictionary<string, object> h = await this.owner.Call("hosting", null);
            // A profile with no state row yields an empty dictionary, so the status line shows
            // blanks instead of failing.
            Dictionary<string, object> s = Rows(h, "states").FirstOrDefault(delegate(Dictionary<string, object> x) { return S(x, "id", "") == S(item.Data, "id", ""); }) ?? D();
            this.state.Text = S(s, "phase", "") + " · " + S(s, "local_address", "") + " " + S(s, "error", "");
            this.log.Text = S(await this.owner.Call("hosting/log", D(new object[] { "id", S(item.Data, "id", "") })), "text", "");
        }
    }

    private sealed partial class DesignerScope
    {
        public ComboBox cars;
        public ComboBox batches;
        public ComboBox saved;
        public CheckBox enable;
        public TextBox name;
        public System.Windows.Shapes.Path guide;
        public TextBlock info;
        public TextBox color;
        public Slider size;
        public Slider opacity;
        public TextBox text;
        public CheckBox uv;
        public Func<Task<string>> saveProject;
        public ComboBox projects;
        public Garage owner;

        public void OnNameChanged(object s, TextChangedEventArgs e)
        {
            this.owner.draftName = this.name.Text;
        }

        public async Task LoadVehicle()
        {
            string model = Convert.ToString(Selected(this.cars).Value);
            // The discard prompt only appears when a different vehicle is chosen while unsaved
            // paint exists; answering No leaves the current vehicle and paint untouched.
            if (this.owner.draftModel != "" && this.owner.draftModel != model && this.owner.draftDirty && MessageBox.Show(this.owner, "Discard unsaved paint when changing vehicle?", "Change vehicle", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            Dictionary<string, object> geometry = await this.owner.Call("designer/geometry", D(new object[] { "model", model }));
            // The project name is cleared on every load, even when the same vehicle is reloaded
            // and its paint is kept.
            this.owner.draftProject = "";
            // Paint, dirty flag and part group are reset only when the vehicle actually changes,
            // so reloading the same model keeps the painting and the chosen part group.
            if (this.owner.draftModel != model)
            {
                this.owner.draftPaint.Fill(true);
                this.owner.draftDirty = false;
                this.owner.draftModel = model;
                this.owner.draftBatch = "";
            }
            this.batches.Items.Clear();
            foreach (object batch in Arr(geometry, "batches"))
                this.batches.Items.Add(new Choice(batch, Convert.ToString(batch)));
            // Reselects the part group that was active before; when the geometry no longer lists
            // it, the next line falls back to the first group.
            this.batches.SelectedItem = this.batches.Items.Cast<Choice>().FirstOrDefault(delegate(Choice x) { return Convert.ToString(x.Value) == this.owner.draftBatch; });
            if (this.batches.SelectedIndex < 0 && this.batches.Items.Count > 0) this.batches.SelectedIndex = 0;
            this.saved.Items.Clear();
            foreach (Dictionary<string, object> row in Rows(Selected(this.cars).Data, "saved"))
                this.saved.Items.Add(new Choice(S(row, "id", ""), S(row, "label", "")));
            if (this.saved.Items.Count > 0) this.saved.SelectedIndex = 0;
            this.enable.IsEnabled = B(geometry, "can_enable");
            // The enable box is always cleared on load and only clickable when the geometry
            // reports can_enable.
            this.enable.IsChecked = false;
            await this.owner.LiveryGuide(this.guide, this.info, model, Convert.ToString(Selected(this.batches).Value));
        }

        /// <summary>
        /// An async void handler must catch its own errors, since an exception escaping it would
        /// not reach any caller.
        /// </summary>
        public async void OnBatchChanged(object s, SelectionChangedEventArgs e)
        {
            // Ignores changes while the list is cleared during a vehicle load or before any
            // vehicle is loaded.
            if (this.batches.SelectedIndex < 0 || this.owner.draftModel == "") return;
            try { await this.owner.LiveryGuide(this.guide, this.info, this.owner.draftModel, Convert.ToString(Selected(this.batches).Value)); }
            catch (Exception ex) { this.owner.Error(ex); }
        }

        public void OnColorApplied(object s, RoutedEventArgs e)
        {
            // An unparsable colour resets the box to white and shows a hint; the brush colour
            // keeps its previous value.
            try { this.owner.draftPaint.PaintColor = (System.Windows.Media.Color) System.Windows.Media.ColorConverter.ConvertFromString(this.color.Text); }
            catch (FormatException)
            {
                this.color.Text = "#FFFFFF";
                this.owner.status.Text = "Use a colour such as #26DF94";
            }
        }

        public void OnSizeChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            this.owner.draftPaint.BrushSize = this.size.Value;
        }

        public void OnOpacityChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            this.owner.draftPaint.OpacityAmount = this.opacity.Value;
        }

        public Task AddText()
        {
            this.owner.draftPaint.AddText(this.text.Text);
            // Text marks the draft dirty so changing vehicle will ask before discarding it.
            this.owner.draftDirty = true;
            return Task.FromResult(0);
        }

        public void OnGuideToggled(object s, RoutedEventArgs e)
        {
            // Hidden, not Collapsed, keeps the guide's layout space so the painting area does not
            // shift when toggled.
            this.guide.Visibility = this.uv.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
