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
    private sealed partial class mm
    {
        public Dictionary<string, object> data = null;

        public StackPanel right = null;

        public TextBox search = null;

        public List<Dictionary<string, object>> rows = null;

        public DataGrid table = null;

        public Action<Dictionary<string, object>> show = null;

        public Garage czw = null;

        public mm()
        {
        }

        /// <summary>
        /// Opens the folder named in the data; returns a completed task because the work is
        /// synchronous.
        /// </summary>
        public Task czy()
        {
            czw.OpenPath(Garage.S(this.data, "folder", ""));
            return Task.FromResult<int>(0);
        }

        public void czz(object sender, TextChangedEventArgs e)
        {
            // Matches against each row's whole JSON text, so keys and every value are searchable,
            // not only the visible columns.
            this.table.ItemsSource = this.rows.Where(r => this.czw.json.Serialize(r).IndexOf(this.search.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }
    }
}
