/*
 * Builds the car or track library page: it fetches item rows from the "drive/browser" call, hides
 * unavailable rows for users who are not entitled, then lays out a search and filter bar, a paged
 * tile grid and a side detail card. The `filter` delegate reruns on every control change and
 * rebuilds the matching list, the visible page, the selection and the pane layout. Each selection
 * runs `details`, which rebuilds the card and loads a preview and, for cars, final-drive support.
 * Both async paths compare the captured `mine` against `generation`, and `request` against
 * `previewRequest`, so they drop results that arrive after the page or the selection has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

public partial class Garage : Window {
    /// <summary>
    /// `mine` is the generation value the caller captured before starting; `cars` picks between the
    /// car and track variants of every label, field and request below.
    /// </summary>
    private async Task LibraryBrowser(int mine, bool cars) {
        string kind = cars ? "cars" : "tracks";
        var source = await Call("drive/browser", D("kind", kind));
        // If `generation` moved on during the await, another page has replaced this one, so
        // nothing is built.
        if (mine != this.generation) return;
        List<Dictionary<string, object>> rows = Rows(source, "items");
        // Without entitlement, only rows flagged "available" are kept, and every later filter,
        // count and dropdown works from this reduced list.
        if (!this.entitled) rows = rows.Where(row => B(row, "available")).ToList();
        foreach (var row in rows) {
            // Derived display values are written into each row dictionary so the tile bindings and
            // the detail card can read them by key; null tags become empty strings.
            row["favourite_label"] = B(row, "favourite") ? "★" : "";
            row["tag_labels"] = String.Join(", ", Arr(row, "tags").Select(tag => tag == null ? "" : tag.ToString()));
        }

        WrapPanel navigation = Bar(page);
        navigation.Children.Add(this.Btn("Back to Drive", async delegate { await Navigate("Drive"); }));
        navigation.Children.Add(this.Btn("Refresh content", () => RefreshContent(kind)));
        PageTitle(cars ? "Your cars" : "Your tracks", "Find your next drive. Search, select and organise your installed content.");
        foreach (object note in Arr(source, "notes")) LibraryText(page, Convert.ToString(note), 13, false);

        StackPanel controls = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        page.Children.Add(controls);
        WrapPanel main = Bar(controls);
        // The navigation bar was created on `page` and is moved into the first controls row here,
        // so it shares a line with the search box.
        page.Children.Remove(navigation);
        main.Children.Add(navigation);
        TextBox search = Input(cars ? "Search cars" : "Search tracks", "", false);
        Field(main, "Search installed content", search, 240);
        ((FrameworkElement)search.Parent).Margin = new Thickness(0, 0, 18, 4);
        CheckBox favouritesOnly = Check("Favourites only");
        main.Children.Add(favouritesOnly);

        Expander filtersSection = Section(controls, "More filters");
        filtersSection.Style = (Style)Resources["CompactExpander"];
        WrapPanel filters = Bar((StackPanel)filtersSection.Content);
        ComboBox contentSource = Strings("Content source", new object[] { "All content", "Stock", "Mods" });
        Field(filters, "Source", contentSource, 150);
        // Brand choices are the distinct non-empty brands, sorted, behind an "All brands" entry;
        // the box is only placed on the page for cars, and `filter` only reads it when `cars` is
        // true.
        ComboBox brand = Strings("Brand", new object[] { "All brands" }.Concat(rows.Select(row => S(row, "brand")).Where(value => value != "").Distinct().OrderBy(value => value)));
        if (cars) Field(filters, "Manufacturer", brand, 180);
        ComboBox tags = Strings("Tags", new object[] { "All tags" }.Concat(rows.SelectMany<Dictionary<string, object>, object>(row => Arr(row, "tags")).Select(tag => tag == null ? "" : tag.ToString()).Distinct().OrderBy(value => value)));
        Field(filters, "Tag", tags, 160);
        ComboBox availability = Strings("Availability", new object[] { "All items", "Ready to select", "Needs attention" });
        Field(filters, "Availability", availability, 180);
        TextBlock count = LibraryText(controls, "", 12, false);
        count.Foreground = Brush("Dim");

        ListBox table = null;
        StackPanel content = new StackPanel();
        StackPanel right = new StackPanel();
        Grid catalog = new Grid();
        catalog.ColumnDefinitions.Add(new ColumnDefinition());
        catalog.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        // The detail pane's height is capped at the catalog height minus 280, with 280 as the
        // floor; for example, a 900-high catalog gives 620 and a 400-high one gives 280.
        catalog.SizeChanged += delegate(object sender, SizeChangedEventArgs e) { if (right != null && e.HeightChanged) right.MaxHeight = Math.Max(280, ((FrameworkElement)sender).ActualHeight - 280); };
        right.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(right, 1);
        catalog.Children.Add(content);
        ScrollViewer side = Pane(right);
        Grid.SetColumn(side, 1);
        catalog.Children.Add(side);
        page.Children.Add(catalog);
        FitWorkspace(catalog, 8);
        table = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, MaxHeight = 620, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        content.Children.Add(table);
        catalog.SizeChanged += delegate(object sender, SizeChangedEventArgs e) { if (table != null && e.WidthChanged) table.InvalidateMeasure(); };
        ScrollViewer.SetCanContentScroll(table, false);
        ScrollViewer.SetHorizontalScrollBarVisibility(table, ScrollBarVisibility.Disabled);
        table.RequestBringIntoView += delegate(object sender, RequestBringIntoViewEventArgs e) {
            if (table.SelectedItem != null) { table.SelectedItem = null; e.Handled = true; }
        };
        FrameworkElementFactory panel = new FrameworkElementFactory(typeof(UniformGrid));
        panel.SetValue(UniformGrid.ColumnsProperty, 2);
        // Sets the column count from the panel width: widths of 240 or more aim for 150-wide
        // tiles, widths of 150 or more aim for 96, and 12 is added for spacing. For example, 700
        // gives floor(712/162) = 4 columns and 200 gives floor(212/108) = 1. The result is clamped
        // to 1 through 6 and only assigned when it differs.
        panel.AddHandler(FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler((sender, e) => { UniformGrid grid = (UniformGrid)sender; double width = e.NewSize.Width, preferred = width >= 240 ? 150 : (width >= 150 ? 96 : 0); int columns = Math.Max(1, Math.Min(6, (int)Math.Floor((width + 12) / (preferred + 12)))); if (grid.Columns != columns) grid.Columns = columns; }));
        table.ItemsPanel = new ItemsPanelTemplate(panel);
        table.ItemContainerStyle = (Style)Resources["CatalogItem"];
        FrameworkElementFactory visual = new FrameworkElementFactory(typeof(StackPanel));
        FrameworkElementFactory thumb = new FrameworkElementFactory(typeof(Image));
        // The tile image height is fixed when the page is built, from the window height at that
        // moment: below 780 it is 70, otherwise 100.
        thumb.SetValue(FrameworkElement.HeightProperty, ActualHeight < 780 ? 70.0 : 100.0); thumb.SetValue(Image.StretchProperty, Stretch.Uniform); thumb.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 12));
        thumb.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        // Each tile loads its own thumbnail once loaded, from the row it is bound to. It stays
        // collapsed when the path is empty, the file is missing or decoding throws. The OnLoad
        // cache reads the file fully at EndInit, and Freeze makes the bitmap immutable.
        thumb.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(delegate(object img, RoutedEventArgs eventArgs) {
            Dictionary<string, object> row = ((FrameworkElement)img).DataContext as Dictionary<string, object>;
            string preview = row == null ? "" : S(row, "thumbnail", ""); if (preview.Length == 0 || !File.Exists(preview)) return;
            try { BitmapImage bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.UriSource = new Uri(preview); bitmap.EndInit(); bitmap.Freeze(); ((Image)img).Source = bitmap; ((Image)img).Visibility = Visibility.Visible; } catch { }
        }));
        visual.AppendChild(thumb);
        // Each tile shows three bound text lines; the second is "variant" for cars and "layout"
        // for tracks, and the "[field]" path indexes into the row dictionary.
        foreach (string field in new[] { "label", cars ? "variant" : "layout", "availability" }) {
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("[" + field + "]"));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            text.SetValue(TextBlock.FontSizeProperty, field == "label" ? 18.0 : 13.0);
            text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
            visual.AppendChild(text);
        }
        table.ItemTemplate = new DataTemplate { VisualTree = visual };
        // `visibleLimit` grows by one page each time "Show more" is pressed and drops back to 12
        // whenever the trimmed, lowercased search text changes.
        const int pageSize = 12; int visibleLimit = pageSize; string previousFilter = "";
        Button moreItems = null;
        string key = cars ? this.browserCarKey : this.browserTrackKey;
        // The starting selection is the last remembered key for this kind. Failing that, it is the
        // first available row whose reason is not the unreadable-header message, then simply the
        // first row. It is null only when `rows` is empty.
        Dictionary<string, object> initial = rows.FirstOrDefault(row => S(row, "key", "") == key) ?? rows.FirstOrDefault(row => B(row, "available") && S(row, "reason", "") != "Unreadable track package header") ?? rows.FirstOrDefault();
        int previewRequest = 0;
        bool updatingFilters = false;
        Action filter = null;
        Func<Task> details = async delegate {
            Dictionary<string, object> row = table.SelectedItem as Dictionary<string, object>;
            // Bumping `previewRequest` marks any earlier in-flight detail load as stale, so its
            // checks after each await stop it from writing into this card.
            int request = ++previewRequest;
            right.Children.Clear();
            // A null selection means the filters left nothing shown, so the pane shows only this
            // message.
            if (row == null) { LibraryText(right, "No content matches these filters.", 18, true); return; }
            // Storing the key on the window means the next build of this browser starts on the
            // same item.
            if (cars) this.browserCarKey = S(row, "key", ""); else this.browserTrackKey = S(row, "key", "");
            StackPanel card = Card(right);
            LibraryText(card, S(row, "label", ""), 19, true);
            Image image = new Image { Height = 120, Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
            card.Children.Add(image);
            TextBlock imageHint = LibraryText(card, "No cached preview available", 12, false);
            LibraryText(card, S(row, "availability", ""), 14, true).Foreground = Brush(B(row, "available") ? "Accent" : "Dim");
            if (S(row, "reason", "") != "") LibraryText(card, S(row, "reason", ""), 13, false);
            if (cars) {
                LibraryText(card, "Manufacturer: " + S(row, "brand", "Unknown") + "  ·  Variant: " + S(row, "variant", "Standard"), 13, false);
                LibraryText(card, "Model: " + S(row, "model", "Unresolved"), 12, false);
            } else {
                LibraryText(card, "Layout: " + S(row, "layout", "Default"), 14, true);
                // `length_m` is in metres; for example, 5891 prints as "5.89 km", using the
                // invariant culture so the decimal separator is always a dot.
                if (N(row, "length_m", 0) > 0) LibraryText(card, (N(row, "length_m", 0) / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " km", 13, false);
                // Tracks without a "folder" value fall back to showing their "track" value.
                LibraryText(card, "Folder: " + S(row, "folder", S(row, "track", "")), 12, false);
            }
            CheckBox favourite = Check("Favourite", B(row, "favourite"));
            card.Children.Add(favourite);
            TextBox editTags = Input("Custom tags", S(row, "tag_labels", ""), false);
            Field(card, "Tags · separate with commas", editTags, 270);
            WrapPanel favouriteBar = Bar(card);
            favouriteBar.Children.Add(Btn("Save favourite & tags", async delegate { await Post("library/favorite", D("kind", cars ? "car" : "track", "key", S(row, "key", ""), "favorite", IsChecked(favourite), "tags", editTags.Text)); }));
            // Both branches capture `generation` before posting and return if it changed. For
            // cars, the model from the response's "car" entry is kept as `pendingCarModel`; when
            // that model is empty, the whole response is also kept in `ethicsResponse` before
            // `Use` runs.
            Button useButton = Btn(cars ? "Use this car" : "Use this layout", async delegate { int selected = generation; if (cars) { var response = await Post("session/settings", D("preset", S(row, "id", ""), "accept_ethics", true)); if (selected != this.generation) return; this.pendingCarModel = S(D(response["car"]), "model", ""); if (S(D(response["car"]), "model", "") == "") this.ethicsResponse = response; await Use(response); } else { var response = await Post("session/settings", D("track", S(row, "track", ""), "layout_path", S(row, "layout_path", ""), "layout_mod", B(row, "mod"), "accept_ethics", true)); if (selected != this.generation) return; await Use(response); } }, true);
            // Unavailable rows can still be viewed, favourited and tagged, but not selected for
            // driving.
            useButton.IsEnabled = B(row, "available"); favouriteBar.Children.Add(useButton);
            if (!B(row, "mod")) LibraryText(card, "Listed in EVO’s stock catalogue. Packed game assets are not fully verified by this browser.", 12, false);
            try {
                if (B(row, "available")) {
                    // Previews and final-drive checks are only requested for available rows; each
                    // await is followed by both staleness checks, because the user may have
                    // clicked another tile meanwhile.
                    var previewResponse = await Call("thumbnail", cars ? D("preset", S(row, "id", "")) : D("track", S(row, "track", "")));
                    if (mine != this.generation || request != previewRequest) return;
                    string preview = S(previewResponse, "path", "");
                    if (File.Exists(preview)) { BitmapImage decoded = new BitmapImage(); decoded.BeginInit(); decoded.CacheOption = BitmapCacheOption.OnLoad; decoded.UriSource = new Uri(preview); decoded.EndInit(); decoded.Freeze(); image.Source = decoded; image.Visibility = Visibility.Visible; imageHint.Visibility = Visibility.Collapsed; }
                    if (cars) {
                        var tune = await Call("finaldrive", D("model", S(row, "model", "")));
                        if (mine != this.generation || request != previewRequest) return;
                        LibraryText(card, B(tune, "supported") ? "Final-drive adjustment available" : "Final-drive adjustment unavailable: " + S(tune, "reason", ""), 12, false);
                    }
                }
            } catch (Exception ex) { if (mine == this.generation && request == previewRequest) imageHint.Text = "Preview unavailable: " + ex.Message; }
        };
        // The handler is an async delegate, so exceptions from `details` are caught here and
        // reported through `Error` instead of escaping onto the dispatcher.
        table.SelectionChanged += async delegate { try { await details(); } catch (Exception ex) { if (mine == this.generation) this.Error(ex); } };
        filter = delegate {
            // `updatingFilters` stops `filter` from running again while it is itself changing the
            // list and the controls.
            if (table == null || updatingFilters) return;
            string query = search.Text.Trim().ToLowerInvariant();
            if (query != previousFilter) { visibleLimit = pageSize; previousFilter = query; }
            object manufacturer = brand.SelectedItem, tag = tags.SelectedItem;
            var matches = rows.Where(delegate(Dictionary<string, object> row) {
                if ((bool)favouritesOnly.IsChecked && !B(row, "favourite")) return false;
                // Source index 1 ("Stock") drops mod rows and index 2 ("Mods") keeps only mod
                // rows; the availability indices at 170–171 work the same way for the "available"
                // flag.
                if (contentSource.SelectedIndex == 1 && B(row, "mod")) return false;
                if (contentSource.SelectedIndex == 2 && !B(row, "mod")) return false;
                if (cars && manufacturer != null && !Object.Equals(manufacturer, "All brands") && S(row, "brand") != manufacturer.ToString()) return false;
                if (tag != null && !Object.Equals(tag, "All tags") && Arr(row, "tags").All(value => value == null || value.ToString() != tag.ToString())) return false;
                if (availability.SelectedIndex == 1 && !B(row, "available")) return false;
                if (availability.SelectedIndex == 2 && B(row, "available")) return false;
                // The search is a lowercase substring match over the label, id, track, brand and
                // tags joined with spaces, so a query can match across neighbouring fields.
                return query == "" || (S(row, "label") + " " + S(row, "id") + " " + S(row, "track") + " " + S(row, "brand") + " " + String.Join(" ", Arr(row, "tags").Select(value => value == null ? "" : value.ToString()))).ToLowerInvariant().Contains(query);
            }).ToList();
            // When "Favourites only" is ticked, the filter controls get an 18 left margin;
            // otherwise they get an 18 right margin.
            updatingFilters = true; foreach (FrameworkElement filterControl in filters.Children) filterControl.Margin = new Thickness(favouritesOnly.IsChecked == true ? 18 : 0, 0, favouritesOnly.IsChecked == true ? 0 : 18, 4);
            // If the current (or initial) selection matches but falls beyond the visible page, it
            // is appended so it stays selected. For example, with a limit of 12 and the selection
            // at index 20 of 30 matches, 13 tiles show.
            Dictionary<string, object> keep = table.SelectedItem as Dictionary<string, object> ?? initial, keepDisplayed = matches.Count > visibleLimit && keep != null && matches.IndexOf(keep) >= visibleLimit ? keep : null;
            List<Dictionary<string, object>> displayed = matches.Take(visibleLimit).ToList();
            if (keepDisplayed != null) displayed.Add(keepDisplayed);
            table.ItemsSource = displayed;
            // The selection is kept when it is still displayed, otherwise it moves to the first
            // tile, or to null when nothing matches.
            table.SelectedItem = keep != null && table.ItemsSource.Cast<object>().Contains(keep) ? keep : table.ItemsSource.Cast<object>().FirstOrDefault();
            // With no selection, the detail pane spans both grid columns so the "no content"
            // message uses the full width.
            Grid.SetColumnSpan(right, table.SelectedItem == null ? 2 : 1);
            Grid.SetColumn(side, table.SelectedItem == null ? 0 : 1); Grid.SetColumnSpan(side, table.SelectedItem == null ? 2 : 1);
            right.Margin = new Thickness(table.SelectedItem == null ? 0 : 10, 0, 0, 0);
            right.MaxHeight = Math.Max(280, catalog.ActualHeight - 280); side.MaxHeight = right.MaxHeight;
            // The count reports all matches rather than only the displayed page, e.g. "30 of 40
            // shown", and "Show more" stays enabled while matches exceed the limit.
            count.Text = matches.Count + " of " + rows.Count + " shown"; count.Visibility = Visibility.Visible; moreItems.IsEnabled = matches.Count > visibleLimit; updatingFilters = false;
        };
        search.TextChanged += delegate { filter(); };
        contentSource.SelectionChanged += delegate { filter(); };
        brand.SelectionChanged += delegate { filter(); };
        tags.SelectionChanged += delegate { filter(); };
        availability.SelectionChanged += delegate { filter(); };
        favouritesOnly.Click += delegate { filter(); };
        // `moreItems` must be assigned before the first `filter()` call, because `filter` sets its
        // IsEnabled unconditionally.
        moreItems = this.Btn("Show more content", delegate { visibleLimit += pageSize; filter(); return Task.FromResult(0); });
        content.Children.Add(moreItems);
        filter();
        if (initial != null && ((IEnumerable<object>)table.ItemsSource).Contains(initial)) table.SelectedItem = initial;
        // Running at Input priority lets the first layout pass finish, so `catalog.ActualHeight`
        // holds a real value when the pane height is recomputed and the filter reruns.
        await Dispatcher.InvokeAsync(delegate {
            right.MaxHeight = Math.Max(280, catalog.ActualHeight - 280); filter(); }, DispatcherPriority.Input);
    }
}
