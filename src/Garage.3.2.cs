using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

public partial class Garage : Window
{
    private sealed partial class kf
    {
        public Dictionary<string, object> data = null;

        public StackPanel right = null;

        public TextBox search = null;

        public List<Dictionary<string, object>> rows = null;

        public DataGrid table = null;

        public Action<Dictionary<string, object>> show = null;

        public Garage chp = null;

        public kf()
        {
        }

        /// <summary>
        /// Opens the folder named in the data; returns a completed task because the work is
        /// synchronous.
        /// </summary>
        public Task chr()
        {
            chp.OpenPath(Garage.S(this.data, "folder", ""));
            return Task.FromResult<int>(0);
        }

        public void chs(object sender, TextChangedEventArgs e)
        {
            // Matches against each row's whole JSON text, so keys and every value are searchable,
            // not only the visible columns.
            this.table.ItemsSource = this.rows.Where(r => this.chp.json.Serialize(r).IndexOf(this.search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        /// <summary>
        /// Rebuilds the right panel for one preset, or for a new preset when row is null.
        /// </summary>
        public void cht(Dictionary<string, object> row)
        {
            StackPanel panel;
            bool maintenancePreset;
            List<Dictionary<string, object>> categories;
            string id;
            CheckBox check;
            TextBlock description;
            TextBlock saved;
            WrapPanel actions;
            Button update;
            kg view = new kg();
            view.chx = this;
            view.row = row;
            this.right.Children.Clear();
            panel = this.chp.Card(this.right, view.row == null ? "Create a preset" : Garage.S(view.row, "name", ""));
            view.id = view.row == null ? "" : Garage.S(view.row, "id", "");
            // Recovery presets can be applied but not updated or uploaded.
            maintenancePreset = view.row != null && Garage.S(view.row, "kind", "") == "Recovery";
            // A preset that reports an error shows only that message, with no editing controls.
            if (view.row != null && Garage.S(view.row, "error", "") != "")
            {
                panel.Children.Add(this.chp.Text(Garage.S(view.row, "error", ""), 14, false));
                return;
            }
            view.name = this.chp.Input("Preset name", view.row == null ? "" : Garage.S(view.row, "name", ""), false);
            this.chp.Field(panel, "Preset name", view.name, 360);
            if (view.row != null)
            {
                panel.Children.Add(this.chp.Text("Last saved: " + Garage.S(view.row, "updated", ""), 13, false));
            }
            view.available = view.row == null ? new HashSet<string>() : new HashSet<string>(Garage.Arr(view.row, "group_ids").Select(x => Convert.ToString(x)));
            view.checks = new Dictionary<string, CheckBox>();
            categories = Garage.Rows(this.data, "categories");
            foreach (Dictionary<string, object> category in categories)
            {
                id = Garage.S(category, "id", "");
                // A new preset starts with only the "video" category checked; an existing one
                // checks the categories it already holds and labels the others as not saved yet.
                check = this.chp.Check(Garage.S(category, "label", "") + (view.row != null && !view.available.Contains(id) ? " · not saved yet" : ""), view.row == null ? id == "video" : view.available.Contains(id));
                panel.Children.Add(check);
                view.checks[id] = check;
                description = this.chp.Text(Garage.S(category, "description", ""), 13, false);
                description.Foreground = this.chp.Brush("Dim");
                description.TextWrapping = TextWrapping.Wrap;
                description.Margin = new Thickness(24, 0, 0, 14);
                panel.Children.Add(description);
            }
            view.chosen = new Func<string[]>(view.cia);
            saved = this.chp.Text(view.row == null ? "Only checked categories will be saved." : maintenancePreset ? "This recovery copy contains the values replaced by an earlier apply." : "Update changes only the checked categories in this preset. Apply changes only the checked categories in EVO.", 13, false);
            saved.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(saved);
            actions = this.chp.Bar(panel);
            actions.Children.Add(this.chp.Btn("Save as new", view.cib, view.row == null));
            if (view.row != null)
            {
                update = this.chp.Btn("Update selected categories", view.cic, false);
                update.IsEnabled = !maintenancePreset;
                actions.Children.Add(update);
                view.apply = this.chp.Btn("Apply selected categories", view.cid, true);
                actions.Children.Add(view.apply);
                if (!maintenancePreset)
                {
                    actions.Children.Add(this.chp.Btn("Upload checked categories", view.cie, false));
                }
                // The action state is computed once now and again on each checkbox click, so the
                // buttons always track the current selection.
                view.enabled = new Action(view.cif);
                foreach (CheckBox check2 in view.checks.Values)
                {
                    check2.Click += view.cig;
                }
                view.enabled();
                actions.Children.Add(this.chp.Btn("Delete preset", view.cih, false));
            }
        }

        public void chu(object sender, SelectionChangedEventArgs e)
        {
            Dictionary<string, object> selected = this.table.SelectedItem as Dictionary<string, object>;
            // The chosen id is stored as empty when nothing is selected, and the detail panel is
            // rebuilt in create mode.
            this.chp.selectedSettingsPreset = selected == null ? "" : Garage.S(selected, "id", "");
            this.show(selected);
        }
    }
}
