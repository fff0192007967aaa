/*
 * Runs one content browser, for cars or for tracks. It filters, sorts and counts the rows shown in
 * its grid, and BrowserItem acts on a single row. Every filter control handler calls the filter
 * delegate, and ApplyFilter does nothing while updatingFilters is set. After each await, the async
 * methods compare mine with owner.generation and stop when they differ, so a reply that comes back
 * to a replaced page changes nothing. Saving a bookmark updates the row in place and rebuilds the
 * tag choices, while choosing a row fetches the list again and then writes the pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window
{
    private sealed partial class BrowserPage
    {
        public string kind;
        public List<Dictionary<string, object>> rows;
        public TextBox search;
        public CheckBox favourites;
        public ComboBox source;
        public ComboBox brand;
        public ComboBox tags;
        public ComboBox availability;
        public TextBlock count;
        public StackPanel right;
        public DataGrid table;
        /// <summary>
        /// Compared with each row's "key" value by MatchesKey.
        /// </summary>
        public string key;
        public int previewRequest;
        /// <summary>
        /// While true, ApplyFilter returns at once, so changes to the combo box items during a
        /// rebuild do not filter the rows.
        /// </summary>
        public bool updatingFilters;
        public Action filter;
        public Func<Task> details;
        public Garage owner;
        /// <summary>
        /// The owner generation this page belongs to, checked before any work that follows an
        /// await.
        /// </summary>
        public int mine;
        /// <summary>
        /// Picks the id or index comparison, turns the brand filter on or off, and sets the page
        /// that is reloaded.
        /// </summary>
        public bool cars;

        /// <summary>
        /// Reloads the same page only if no newer generation has replaced this one during the call.
        /// </summary>
        public async Task RefreshAsync() { await owner.Call("drive/browser/refresh", null); if (mine == owner.generation) await owner.Navigate(cars ? "Cars" : "Tracks"); }

        public bool MatchesKey(Dictionary<string, object> r)
        {
            return Garage.S(r, "key", "") == key;
        }

        public bool IsPicked(Dictionary<string, object> r)
        {
            // Cars match the pick's "car" by id string, and tracks match "track_index" by number.
            // The defaults -1 and -2 differ, so a row with no index never matches a pick with no
            // track_index.
            return cars ? Garage.S(r, "id", "") == Garage.S(owner.pick, "car", "") : Garage.N(r, "index", -1d) == Garage.N(owner.pick, "track_index", -2d);
        }

        public void ApplyFilter()
        {
            if (updatingFilters) return;
            // Kept so that the same row can be selected again if it is still shown.
            object selected = table.SelectedItem;
            string query = search.Text.Trim();
            string selectedSource = Convert.ToString(Garage.Selected(source).Value);
            string selectedTag = Convert.ToString(Garage.Selected(tags).Value);
            string selectedBrand = Convert.ToString(Garage.Selected(brand).Value);
            string selectedAvailability = Convert.ToString(Garage.Selected(availability).Value);
            var shown = rows.Where(r =>
            {
                // The text search checks six fields as substrings, ignoring case, so "gt" matches
                // the label "Porsche GT3".
                if (query.Length != 0)
                {
                    var fields = new[] { Garage.S(r, "label", ""), Garage.S(r, "model", ""), Garage.S(r, "variant", ""), Garage.S(r, "layout", ""), Garage.S(r, "brand", ""), Garage.S(r, "tag_labels", "") };
                    if (!fields.Any(v => v.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)) return false;
                }
                // "Mods" keeps only rows where mod is true, and any other value except "All
                // content" keeps only rows that are not mods.
                if (selectedSource != "All content" && (selectedSource == "Mods") != Garage.B(r, "mod")) return false;
                if (cars && selectedBrand != "All brands" && Garage.S(r, "brand", "") != selectedBrand) return false;
                if (selectedTag != "All tags" && !Garage.Arr(r, "tags").Any(t => Convert.ToString(t) == selectedTag)) return false;
                // "Ready to select" keeps available rows, and any other value except "All items"
                // keeps only unavailable ones.
                if (selectedAvailability != "All items" && (selectedAvailability == "Ready to select") != Garage.B(r, "available")) return false;
                return favourites.IsChecked != true || Garage.B(r, "favourite");
            }).OrderByDescending(r => Garage.B(r, "favourite")).ThenBy(r => Garage.S(r, "label", "")).ToList();
            table.ItemsSource = shown;
            // If the earlier selection was filtered out, the first shown row is selected, or
            // nothing when no row is shown.
            table.SelectedItem = shown.Contains(selected as Dictionary<string, object>) ? selected : shown.FirstOrDefault();
            // For example, "3 of 10 items".
            count.Text = shown.Count + " of " + rows.Count + " items";
        }

        public void SearchChanged(object s, TextChangedEventArgs e) { filter(); }
        public void SourceChanged(object s, SelectionChangedEventArgs e) { filter(); }
        public void BrandChanged(object s, SelectionChangedEventArgs e) { filter(); }
        public void TagsChanged(object s, SelectionChangedEventArgs e) { filter(); }
        public void AvailabilityChanged(object s, SelectionChangedEventArgs e) { filter(); }
        public void FavouritesChanged(object s, RoutedEventArgs e) { filter(); }

        public void FocusSearch()
        {
            if (mine == owner.generation) search.Focus();
        }

        internal sealed class BrowserItem
        {
            public BrowserPage page;
            public Dictionary<string, object> row;
            public CheckBox favourite;
            public TextBox editTags;

            public async Task SaveAsync()
            {
                // The favourite flag comes from the checkbox, but the stored tags are taken from
                // the server's reply.
                var saved = await page.owner.Call("drive/browser/bookmark", Garage.D("kind", page.kind, "key", Garage.S(row, "key", ""), "favourite", favourite.IsChecked == true, "tags", editTags.Text));
                if (page.mine != page.owner.generation) return;
                row["favourite"] = favourite.IsChecked == true;
                row["favourite_label"] = Garage.B(row, "favourite") ? "★" : "";
                row["tags"] = Garage.Val(saved, "tags", null);
                row["tag_labels"] = string.Join(", ", Garage.Arr(row, "tags").Select(x => Convert.ToString(x)));
                // Tag choices are rebuilt from all rows, not only the shown ones, so a newly added
                // tag appears as a choice.
                page.updatingFilters = true;
                object chosenTag = Garage.Selected(page.tags).Value;
                page.tags.ItemsSource = null;
                page.tags.Items.Clear();
                page.tags.Items.Add(new Choice("All tags", "All tags", null));
                foreach (string tag in page.rows.SelectMany(x => Garage.Arr(x, "tags")).Select(x => Convert.ToString(x)).Distinct().OrderBy(x => x))
                    page.tags.Items.Add(new Choice(tag, tag, null));
                // Restores the earlier tag by value, or falls back to "All tags" if no row still
                // has that tag.
                page.tags.SelectedItem = page.tags.Items.Cast<Choice>().FirstOrDefault(x => Equals(x.Value, chosenTag)) ?? page.tags.Items[0];
                page.updatingFilters = false;
                page.filter();
                // Redraws the grid so the edited row shows its new star and tag values.
                page.table.Items.Refresh();
                page.owner.status.Text = "Favourite and tags saved";
            }

            public async Task ChooseAsync()
            {
                var garage = page.owner;
                // Fetches the list again and accepts only a row with the same key that is still
                // available.
                var info = await garage.Call("drive/browser", Garage.D("kind", page.kind)); if (page.mine != garage.generation) return; var selected = Garage.Rows(info, "items").FirstOrDefault(x => Garage.S(x, "key", "") == Garage.S(row, "key", "") && Garage.B(x, "available"));
                if (selected == null) throw new InvalidOperationException("This content is unavailable. Refresh the browser.");
                // For cars, the gearing draft is cleared when its model differs from the chosen
                // car's model. For tracks, the index and custom_track are stored.
                if (page.cars) { garage.pick["car"]=Garage.Val(selected,"id",null); if (Garage.S(garage.driveGearingDraft,"model","") != Garage.S(selected,"model","")) garage.driveGearingDraft.Clear(); } else { garage.pick["track_index"]=Garage.Val(selected,"index",null); garage.pick["custom_track"]=Garage.S(selected,"custom_track",""); }
                await garage.Navigate("Drive");
            }
        }
    }
}
