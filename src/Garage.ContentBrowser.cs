/*
 * Builds a browsing page for installed cars or tracks from the "drive/browser" inventory, with a
 * search box, filter combos, paged tiles and a details card. ContentBrowserState holds the rows
 * and controls: every filter control's handler calls filter, which is ApplyFilter and rebuilds the
 * shown tiles and the selection, and each selection change refills the card. ItemEditor saves a
 * row's favourite flag and tags or picks the row for the drive. After each await, mine is compared
 * with garage.generation, so a page the user has already left drops its results. Tile and card
 * thumbnails come from LoadPreview, which waits on garage.catalogPreviews around each fetch.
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
using System.Windows.Threading;

public partial class Garage : Window {
  /// <summary>
  /// Cars or Tracks: installed content as tiles with search, filters, paging and a details card;
  /// the page's state and handlers are in ContentBrowserState.
  /// </summary>
  async Task ContentBrowser(int mine,bool cars){
    var v=new ContentBrowserState{garage=this,mine=mine,cars=cars,kind=cars?"cars":"tracks"};
    var inventory=await Call("drive/browser",D("kind",v.kind));
    // The inventory call is awaited, so the user may have navigated away meanwhile; a changed
    // generation means this page is stale and nothing is built.
    if(mine!=generation)return;
    v.rows=Rows(inventory,"items");
    // Derived fields let tiles bind to plain text and let search match tags as one string, e.g.
    // tags ["drift","gt"] give tag_labels "drift, gt".
    foreach(var r in v.rows){r["favourite_label"]=B(r,"favourite")?"★":"";r["tag_labels"]=string.Join(", ",Arr(r,"tags").Select(AsText));}
    PageTitle(cars?"Your cars":"Your tracks","Find your next drive. Search, select and organise your installed content.");
    var top=Bar(page);top.Children.Add(Btn("Back to Drive",GoDrive));top.Children.Add(Btn("Refresh content",v.RefreshAsync));
    foreach(var note in Arr(inventory,"notes"))LibraryText(page,Convert.ToString(note),13,false);
    var controls=Bar(page);v.search=Input(cars?"Search cars":"Search tracks");Field(controls,"Search installed content",v.search,240);
    v.favourites=Check("Favourites only");controls.Children.Add(v.favourites);
    var more=Section(page,"More filters");more.Style=(Style)Resources["CompactExpander"];var filters=Bar((StackPanel)more.Content);
    v.source=Strings("Content source",new object[]{"All content","Stock","Mods"});Field(filters,"Source",v.source,150);
    // The brand combo is created even for tracks, because ApplyFilter always reads it; it is only
    // added to the filters bar for cars.
    v.brand=Strings("Brand",new object[]{"All brands"}.Concat(v.rows.Select(BrandOf).Where(IsNotEmpty).Distinct().OrderBy(SameBrand)));if(cars)Field(filters,"Manufacturer",v.brand,180);
    v.tags=Strings("Tags",new object[]{"All tags"}.Concat(v.rows.SelectMany(TagsOf).Select(AsTagText).Distinct().OrderBy(SameTag)));Field(filters,"Tag",v.tags,160);
    v.availability=Strings("Availability",new object[]{"All items","Ready to select","Needs attention"});Field(filters,"Availability",v.availability,180);
    v.count=LibraryText(page,"",12,false);v.count.Foreground=Brush("Dim");
    // Tiles with "Show more" below them on the left, the details card on the right.
    var catalog=new Grid();catalog.ColumnDefinitions.Add(new ColumnDefinition());catalog.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(300)});
    var tiles=new DockPanel();catalog.Children.Add(tiles);
    v.right=new StackPanel{Margin=new Thickness(10,0,0,0)};var side=Pane(v.right);Grid.SetColumn(side,1);catalog.Children.Add(side);
    page.Children.Add(catalog);FitWorkspace(catalog,8);
    v.moreItems=Btn("Show more content",v.ShowMoreItems);DockPanel.SetDock(v.moreItems,Dock.Bottom);tiles.Children.Add(v.moreItems);
    v.table=new ListBox{BorderThickness=new Thickness(0),Background=Brushes.Transparent,HorizontalContentAlignment=HorizontalAlignment.Stretch,ItemContainerStyle=(Style)Resources["CatalogItem"]};
    ScrollViewer.SetHorizontalScrollBarVisibility(v.table,ScrollBarVisibility.Disabled);ScrollViewer.SetCanContentScroll(v.table,false);
    // Tiles are laid out by a UniformGrid whose size changes go to OnCardGridSizeChanged.
    var grid=new FrameworkElementFactory(typeof(UniformGrid));grid.AddHandler(FrameworkElement.SizeChangedEvent,new SizeChangedEventHandler(OnCardGridSizeChanged));v.table.ItemsPanel=new ItemsPanelTemplate(grid);
    var tile=new FrameworkElementFactory(typeof(StackPanel));
    // The thumbnail starts collapsed; LoadPreview makes it visible only once an image file is
    // found.
    var thumb=new FrameworkElementFactory(typeof(Image));thumb.SetValue(FrameworkElement.HeightProperty,100.0);thumb.SetValue(Image.StretchProperty,Stretch.Uniform);thumb.SetValue(UIElement.VisibilityProperty,Visibility.Collapsed);
    thumb.AddHandler(FrameworkElement.LoadedEvent,new RoutedEventHandler(v.LoadPreview));tile.AppendChild(thumb);
    // The star of a favourite stands before its label.
    var head=new FrameworkElementFactory(typeof(DockPanel));tile.AppendChild(head);
    // Each tile binds dictionary entries through the indexer path "[field]"; the star and label
    // sit in the head panel at 16pt, while the third line (variant for cars, layout for tracks)
    // and availability go below at 12pt.
    foreach(var field in new[]{"favourite_label","label",cars?"variant":"layout","availability"}){var text=new FrameworkElementFactory(typeof(TextBlock));text.SetBinding(TextBlock.TextProperty,new Binding("["+field+"]"));text.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);text.SetValue(TextBlock.FontSizeProperty,field=="label"||field=="favourite_label"?16.0:12.0);if(field=="favourite_label")text.SetValue(FrameworkElement.MarginProperty,new Thickness(0,0,4,0));(field=="favourite_label"||field=="label"?head:tile).AppendChild(text);}
    v.table.ItemTemplate=new DataTemplate{VisualTree=tile};tiles.Children.Add(v.table);
    v.table.SelectionChanged+=v.OnSelectionChanged;
    v.search.TextChanged+=v.OnSearchChanged;v.source.SelectionChanged+=v.OnSourceChanged;v.brand.SelectionChanged+=v.OnBrandChanged;v.tags.SelectionChanged+=v.OnTagChanged;v.availability.SelectionChanged+=v.OnAvailabilityChanged;v.favourites.Click+=v.OnFavouritesToggled;
    // The item shown last time is selected again, else the one picked for the drive.
    var key=cars?browserCarKey:browserTrackKey;
    // The track fallback uses different defaults, -1 and -2, so a row and a pick that both lack an
    // index do not count as a match.
    v.initial=v.rows.FirstOrDefault(r=>S(r,"key","")==key)??v.rows.FirstOrDefault(r=>cars?S(r,"id","")==S(pick,"car",""):N(r,"index",-1)==N(pick,"track_index",-2));
    // filter must be assigned before the first run, because the handlers, ShowMoreItems and
    // ItemEditor all call it.
    v.filter=v.ApplyFilter;v.filter();
    // ApplyFilter has no previous selection on this first run, so it selects the first tile; this
    // reselects the remembered item, which ApplyFilter keeps displayed even past the page limit.
    if(v.initial!=null&&v.table.Items.Contains(v.initial))v.table.SelectedItem=v.initial;
    // Focus is queued at Input priority so it runs after the page has been laid out.
    await Dispatcher.InvokeAsync(v.FocusSearch,DispatcherPriority.Input);
  }
  private sealed partial class ContentBrowserState {
    public Garage garage;
    public int mine;
    public bool cars;
    public string kind;
    public List<Dictionary<string,object>> rows;
    public TextBox search;
    public CheckBox favourites;
    public ComboBox source,brand,tags,availability;
    public TextBlock count;
    public ListBox table;
    public StackPanel right;
    public Button moreItems;
    /// <summary>
    /// While true, ApplyFilter returns at once, so the tag combo can be rebuilt without each
    /// intermediate selection change refiltering.
    /// </summary>
    public bool updatingFilters;
    public Action filter;
    public Dictionary<string,object> initial;
    /// <summary>
    /// Number of matches shown; ApplyFilter resets it to 12 whenever the filter key changes.
    /// </summary>
    public int visibleLimit;
    public string previousFilter;
    /// <summary>
    /// The current selection is captured before ItemsSource is replaced, so it can be restored
    /// afterwards.
    /// </summary>
    public void ApplyFilter(){if(updatingFilters)return;object keep=table.SelectedItem;string query=search.Text.Trim(),selectedSource=Convert.ToString(Selected(source).Value),selectedTag=Convert.ToString(Selected(tags).Value),selectedBrand=Convert.ToString(Selected(brand).Value),selectedAvailability=Convert.ToString(Selected(availability).Value);
      // Search is a case-insensitive substring test over label, model, variant, layout, brand and
      // tag_labels. "Mods" keeps rows with mod true and "Stock" those with mod false; "Ready to
      // select" keeps available rows and "Needs attention" the rest. Favourites sort first, then
      // rows sort by label.
      var matches=rows.Where(r=>(query.Length==0||new[]{S(r,"label",""),S(r,"model",""),S(r,"variant",""),S(r,"layout",""),S(r,"brand",""),S(r,"tag_labels","")}.Any(v=>v.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0))&&(selectedSource=="All content"||(selectedSource=="Mods")==B(r,"mod"))&&(!cars||selectedBrand=="All brands"||S(r,"brand","")==selectedBrand)&&(selectedTag=="All tags"||Arr(r,"tags").Any(t=>Convert.ToString(t)==selectedTag))&&(selectedAvailability=="All items"||(selectedAvailability=="Ready to select")==B(r,"available"))&&(!favourites.IsChecked.GetValueOrDefault()||!favourites.IsChecked.HasValue||B(r,"favourite"))).OrderByDescending(r=>B(r,"favourite")).ThenBy(r=>S(r,"label","")).ToList();
      // The key joins every filter value, e.g. "gt|Mods|All tags|All brands|All items|False"; a
      // new key restarts paging at 12, while ShowMoreItems leaves the key unchanged and so keeps
      // its raised limit.
      string filter=query+"|"+selectedSource+"|"+selectedTag+"|"+selectedBrand+"|"+selectedAvailability+"|"+favourites.IsChecked;if(filter!=previousFilter){visibleLimit=12;previousFilter=filter;}
      var displayedRows=matches.Take(visibleLimit).ToList();var selectedItem=keep as Dictionary<string,object>??initial;
      // A selected item that matches but lies beyond the limit is put first; with 30 matches, a
      // limit of 12 and the 20th selected, 13 tiles are displayed.
      if(selectedItem!=null&&matches.Contains(selectedItem)&&!displayedRows.Contains(selectedItem))displayedRows.Insert(0,selectedItem);
      table.ItemsSource=displayedRows;
      // With no tiles this selects null, which OnSelectionChanged shows as the no-matches message.
      table.SelectedItem=displayedRows.Contains(keep as Dictionary<string,object>)?keep:displayedRows.FirstOrDefault();
      // E.g. "30 of 80 items · 13 displayed".
      count.Text=matches.Count+" of "+rows.Count+" items · "+displayedRows.Count+" displayed";
      if(moreItems!=null)moreItems.Visibility=matches.Count>displayedRows.Count?Visibility.Visible:Visibility.Collapsed;
    }
    public void OnSearchChanged(object s,TextChangedEventArgs e){filter();}
    public void OnSourceChanged(object s,SelectionChangedEventArgs e){filter();}
    public void OnBrandChanged(object s,SelectionChangedEventArgs e){filter();}
    public void OnTagChanged(object s,SelectionChangedEventArgs e){filter();}
    public void OnAvailabilityChanged(object s,SelectionChangedEventArgs e){filter();}
    public void OnFavouritesToggled(object s,RoutedEventArgs e){filter();}
    /// <summary>Fills the details card for the selected tile and remembers its key for the next visit.</summary>
    public void OnSelectionChanged(object s,SelectionChangedEventArgs e){var g=garage;var row=table.SelectedItem as Dictionary<string,object>;right.Children.Clear();
      if(row==null){g.LibraryText(right,"No content matches these filters.",18,true);return;}
      // The stored key is what ContentBrowser looks for first on the next visit.
      if(cars)g.browserCarKey=S(row,"key","");else g.browserTrackKey=S(row,"key","");
      var card=g.Card(right);g.LibraryText(card,S(row,"label",""),19,true);
      // The row is set as DataContext because LoadPreview reads the row from the image it is
      // attached to.
      var image=new Image{Height=120,Stretch=Stretch.Uniform,Visibility=Visibility.Collapsed,DataContext=row};image.Loaded+=LoadPreview;card.Children.Add(image);
      g.LibraryText(card,S(row,"availability",""),14,true).Foreground=g.Brush(B(row,"available")?"Accent":"Dim");
      if(S(row,"reason","")!="")g.LibraryText(card,S(row,"reason",""),13,false);
      if(cars){g.LibraryText(card,"Manufacturer: "+S(row,"brand","Unknown")+"  ·  Variant: "+S(row,"variant","Standard"),13,false);g.LibraryText(card,"Model: "+S(row,"model","Unresolved"),12,false);}
      else{g.LibraryText(card,"Layout: "+S(row,"layout","Default"),14,true);if(N(row,"length_m",0)>0)g.LibraryText(card,(N(row,"length_m",0)/1000.0).ToString("0.00",CultureInfo.InvariantCulture)+" km",13,false);g.LibraryText(card,"Folder: "+S(row,"folder",S(row,"track","")),12,false);}
      var editor=new ItemEditor{owner=this,row=row,favourite=g.Check("Favourite",B(row,"favourite")),editTags=g.Input("Custom tags",S(row,"tag_labels",""))};
      card.Children.Add(editor.favourite);g.Field(card,"Tags · separate with commas",editor.editTags,270);
      var actions=g.Bar(card);actions.Children.Add(g.Btn("Save favourite & tags",editor.SaveAsync));
      // Unavailable content can still be favourited and tagged but cannot be used.
      var use=g.Btn(cars?"Use this car":"Use this layout",editor.SelectAsync,true);use.IsEnabled=B(row,"available");actions.Children.Add(use);
      if(!B(row,"mod"))g.LibraryText(card,"Listed in EVO’s stock catalogue. Packed game assets are not fully verified by this browser.",12,false);
    }
    /// <summary>
    /// Raises the page size by 12 and refilters; the selection and filter key stay as they are.
    /// </summary>
    public Task ShowMoreItems(){visibleLimit+=12;filter();return Task.FromResult(0);}
    public void FocusSearch(){if(mine==garage.generation)search.Focus();}
    internal sealed class ItemEditor {
      public ContentBrowserState owner;
      public Dictionary<string,object> row;
      public CheckBox favourite;
      public TextBox editTags;
      /// <summary>
      /// Favourite is true only when the box is definitely checked. After the await, the row's tags
      /// are replaced by the list the server returns, not the typed text, and the tile labels are
      /// derived again from them.
      /// </summary>
      public async Task SaveAsync(){var p=D(new object[]{"kind",owner.kind,"key",S(row,"key",""),"favourite",favourite.IsChecked.GetValueOrDefault()&&favourite.IsChecked.HasValue,"tags",editTags.Text});var inventory=await owner.garage.Call("drive/browser/bookmark",p);if(owner.mine!=owner.garage.generation)return;row["favourite"]=favourite.IsChecked.GetValueOrDefault()&&favourite.IsChecked.HasValue;row["favourite_label"]=B(row,"favourite")?"★":"";row["tags"]=Val(inventory,"tags",null);row["tag_labels"]=string.Join(", ",Arr(row,"tags").Select(x=>Convert.ToString(x)));
        // The tag combo is refilled from every row's tags, keeping the chosen tag if it still
        // exists or else falling back to "All tags"; one filter run follows, and Items.Refresh
        // redraws tiles whose labels changed.
        owner.updatingFilters=true;var chosenTag=Selected(owner.tags).Value;owner.tags.ItemsSource=null;owner.tags.Items.Clear();owner.tags.Items.Add(new Choice("All tags","All tags",null));foreach(var tag in owner.rows.SelectMany(x=>Arr(x,"tags")).Select(x=>Convert.ToString(x)).Distinct().OrderBy(x=>x))owner.tags.Items.Add(new Choice(tag,tag,null));owner.tags.SelectedItem=owner.tags.Items.Cast<Choice>().FirstOrDefault(x=>object.Equals(x.Value,chosenTag))??owner.tags.Items[0];owner.updatingFilters=false;owner.filter();owner.table.Items.Refresh();owner.garage.status.Text="Favourite and tags saved";}
      /// <summary>
      /// Inventory is fetched again, and the row must still exist with the same key and be
      /// available, otherwise an exception is thrown. A car pick clears driveGearingDraft when the
      /// model differs; a track pick sets both track_index and custom_track. The page then moves to
      /// Drive.
      /// </summary>
      public async Task SelectAsync(){var inventory=await owner.garage.Call("drive/browser",D(new object[]{"kind",owner.kind}));if(owner.mine!=owner.garage.generation)return;var selected=Rows(inventory,"items").FirstOrDefault(x=>S(x,"key","")==S(row,"key","")&&B(x,"available"));if(selected==null)throw new InvalidOperationException("This content is unavailable. Refresh the browser.");if(owner.cars){owner.garage.pick["car"]=Val(selected,"id",null);if(S(owner.garage.driveGearingDraft,"model","")!=S(selected,"model",""))owner.garage.driveGearingDraft.Clear();}else{owner.garage.pick["track_index"]=Val(selected,"index",null);owner.garage.pick["custom_track"]=S(selected,"custom_track","");}await owner.garage.Navigate("Drive");}
    }
    public async Task RefreshAsync()
    {
      // After the refresh the page navigates to itself, so the whole browser is rebuilt from a
      // fresh inventory.
      var inventory=await garage.Call("drive/browser/refresh",null);
      if(mine!=garage.generation)return;
      await garage.Navigate(cars?"Cars":"Tracks");
    }
    public async void LoadPreview(object sender,RoutedEventArgs e)
    {
      // Only available rows get a preview.
      var image=(Image)sender;if(!(image.DataContext is Dictionary<string,object> row)||!B(row,"available"))return;
      // Each preview waits on catalogPreviews; the finally block releases it on every path,
      // including early returns and errors.
      await garage.catalogPreviews.WaitAsync();
      try{
        // While waiting, the page may have changed or the image may have been unloaded, so the
        // work is skipped.
        if(mine!=garage.generation||!image.IsLoaded)return;
        string path=S(row,"_previewPath","");
        // The path is cached on the row as _previewPath; only when that file is missing is a
        // thumbnail requested, by preset id for cars and by track for tracks.
        if(!File.Exists(path)){
          var payload=cars?D(new object[]{"preset",S(row,"id","")}):D(new object[]{"track",S(row,"track","")});var preview=await garage.Call("thumbnail",payload);path=S(preview,"path","");row["_previewPath"]=path;
        }
        if(mine!=garage.generation)return;
        // The image is updated only if it still shows the same row it started with.
        if(File.Exists(path)&&object.ReferenceEquals(image.DataContext,row)){image.Source=LoadImage(path);image.Visibility=Visibility.Visible;}
        else image.ToolTip="No cached preview available";
      }catch(Exception ex){if(mine==garage.generation)image.ToolTip="Preview unavailable: "+ex.Message;}
      finally{garage.catalogPreviews.Release();}
    }
  }
}
