/*
 * Holds the controls and data of the settings presets page, with helpers for opening its folder
 * and filtering the preset table.
 */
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
    private sealed partial class SettingsPresetsState
    {
        public Dictionary<string, object> data = null;

        public StackPanel right = null;

        public TextBox search = null;

        public List<Dictionary<string, object>> rows = null;

        public DataGrid table = null;

        public Action<Dictionary<string, object>> show = null;

        public Garage owner = null;

        public Task OpenFolder()
        {
            owner.OpenPath(Garage.S(this.data, "folder", ""));
            // Completes synchronously; the result value carries no meaning.
            return Task.FromResult<int>(0);
        }

        public void Filter(object sender, TextChangedEventArgs e)
        {
            // Matches the search text case-insensitively anywhere in each row's JSON, so keys
            // match as well as values; empty text keeps every row.
            this.table.ItemsSource = this.rows.Where(r => this.owner.json.Serialize(r).IndexOf(this.search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }
    }
}
