using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window {
  private sealed partial class ka {
    /// <summary>
    /// Skips filtering while the tag choices are being rebuilt, since clearing and refilling them
    /// raises selection changes.
    /// </summary>
    public void ApplyFilter(){if(updatingFilters)return;object keep=table.SelectedItem;string query=search.Text.Trim(),selectedSource=Convert.ToString(Selected(source).Value),selectedTag=Convert.ToString(Selected(tags).Value),selectedBrand=Convert.ToString(Selected(brand).Value),selectedAvailability=Convert.ToString(Selected(availability).Value);
      // The favourites check only narrows results when the box is checked; an indeterminate state
      // counts as off. Favourites sort first, then by label.
      var matches=rows.Where(r=>(query.Length==0||new[]{S(r,"label",""),S(r,"model",""),S(r,"variant",""),S(r,"layout",""),S(r,"brand",""),S(r,"tag_labels","")}.Any(v=>v.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0))&&(selectedSource=="All content"||(selectedSource=="Mods")==B(r,"mod"))&&(!cars||selectedBrand=="All brands"||S(r,"brand","")==selectedBrand)&&(selectedTag=="All tags"||Arr(r,"tags").Any(t=>Convert.ToString(t)==selectedTag))&&(selectedAvailability=="All items"||(selectedAvailability=="Ready to select")==B(r,"available"))&&(!favourites.IsChecked.GetValueOrDefault()||!favourites.IsChecked.HasValue||B(r,"favourite"))).OrderByDescending(r=>B(r,"favourite")).ThenBy(r=>S(r,"label","")).ToList();
      // Any change to the filter inputs resets paging to 12 rows; an unchanged key keeps the grown
      // limit, e.g. 24 after one "show more".
      string filter=query+"|"+selectedSource+"|"+selectedTag+"|"+selectedBrand+"|"+selectedAvailability+"|"+favourites.IsChecked;if(filter!=previousFilter){visibleLimit=12;previousFilter=filter;}
      var displayedRows=matches.Take(visibleLimit).ToList();var selectedItem=keep as Dictionary<string,object>??initial;
      // A selected row that matches but falls past the page is put at the top so the selection
      // survives paging.
      if(selectedItem!=null&&matches.Contains(selectedItem)&&!displayedRows.Contains(selectedItem))displayedRows.Insert(0,selectedItem);
      table.ItemsSource=displayedRows;
      // Falls back to the first row, or to no selection when nothing matches.
      table.SelectedItem=displayedRows.Contains(keep as Dictionary<string,object>)?keep:displayedRows.FirstOrDefault();
      count.Text=matches.Count+" of "+rows.Count+" items · "+displayedRows.Count+" displayed";
      if(moreItems!=null)moreItems.Visibility=matches.Count>displayedRows.Count?Visibility.Visible:Visibility.Collapsed;
    }
    public void OnSearchChanged(object s,TextChangedEventArgs e){filter();}
    public void OnSourceChanged(object s,SelectionChangedEventArgs e){filter();}
    public void OnBrandChanged(object s,SelectionChangedEventArgs e){filter();}
    public void OnTagChanged(object s,SelectionChangedEventArgs e){filter();}
    public void OnAvailabilityChanged(object s,SelectionChangedEventArgs e){filter();}
    public void OnFavouritesToggled(object s,RoutedEventArgs e){filter();}
    public Task ShowMoreItems(){visibleLimit+=12;filter();return Task.FromResult(0);}
    public void FocusSearch(){if(mine==ceu.generation)search.Focus();}
    internal sealed class ItemEditor {
      public ka owner;
      public Dictionary<string,object> row;
      public CheckBox favourite;
      public TextBox editTags;
      /// <summary>
      /// An indeterminate checkbox saves as not favourite. Tags come from the server reply, not
      /// from the typed text.
      /// </summary>
      public async Task SaveAsync(){var p=D(new object[]{"kind",owner.kind,"key",S(row,"key",""),"favourite",favourite.IsChecked.GetValueOrDefault()&&favourite.IsChecked.HasValue,"tags",editTags.Text});var inventory=await owner.ceu.Call("drive/browser/bookmark",p);if(owner.mine!=owner.ceu.generation)return;row["favourite"]=favourite.IsChecked.GetValueOrDefault()&&favourite.IsChecked.HasValue;row["favourite_label"]=B(row,"favourite")?"★":"";row["tags"]=Val(inventory,"tags",null);row["tag_labels"]=string.Join(", ",Arr(row,"tags").Select(x=>Convert.ToString(x)));
        // The guard keeps the rebuild from filtering on each item change. The previous tag is
        // restored if it still exists, otherwise "All tags".
        owner.updatingFilters=true;var chosenTag=Selected(owner.tags).Value;owner.tags.ItemsSource=null;owner.tags.Items.Clear();owner.tags.Items.Add(new Choice("All tags","All tags",null));foreach(var tag in owner.rows.SelectMany(x=>Arr(x,"tags")).Select(x=>Convert.ToString(x)).Distinct().OrderBy(x=>x))owner.tags.Items.Add(new Choice(tag,tag,null));owner.tags.SelectedItem=owner.tags.Items.Cast<Choice>().FirstOrDefault(x=>object.Equals(x.Value,chosenTag))??owner.tags.Items[0];owner.updatingFilters=false;owner.filter();owner.table.Items.Refresh();owner.ceu.status.Text="Favourite and tags saved";}
      /// <summary>
      /// Re-reads the catalogue so only an item that is still available can be picked. A different
      /// car model discards the gearing draft.
      /// </summary>
      public async Task SelectAsync(){var inventory=await owner.ceu.Call("drive/browser",D(new object[]{"kind",owner.kind}));if(owner.mine!=owner.ceu.generation)return;var selected=Rows(inventory,"items").FirstOrDefault(x=>S(x,"key","")==S(row,"key","")&&B(x,"available"));if(selected==null)throw new InvalidOperationException("This content is unavailable. Refresh the browser.");if(owner.cars){owner.ceu.pick["car"]=Val(selected,"id",null);if(S(owner.ceu.driveGearingDraft,"model","")!=S(selected,"model",""))owner.ceu.driveGearingDraft.Clear();}else{owner.ceu.pick["track_index"]=Val(selected,"index",null);owner.ceu.pick["custom_track"]=S(selected,"custom_track","");}await owner.ceu.Navigate("Drive");}
    }
    public async Task RefreshAsync()
    {
      var inventory=await ceu.Call("drive/browser/refresh",null);
      if(mine!=ceu.generation)return;
      await ceu.Navigate(cars?"Cars":"Tracks");
    }
    public async void LoadPreview(object sender,RoutedEventArgs e)
    {
      var image=(Image)sender;if(!(image.DataContext is Dictionary<string,object> row)||!B(row,"available"))return;
      // Caps concurrent preview loads; the finally block always releases the slot.
      await ceu.catalogPreviews.WaitAsync();
      try{
        if(mine!=ceu.generation||!image.IsLoaded)return;
        string path=S(row,"_previewPath","");
        if(!File.Exists(path)){
          var payload=cars?D(new object[]{"preset",S(row,"id","")}):D(new object[]{"track",S(row,"track","")});var preview=await ceu.Call("thumbnail",payload);path=S(preview,"path","");row["_previewPath"]=path;
        }
        if(mine!=ceu.generation)return;
        // The image may have been bound to another row during the await.
        if(File.Exists(path)&&object.ReferenceEquals(image.DataContext,row)){image.Source=LoadImage(path);image.Visibility=Visibility.Visible;}
        else image.ToolTip="No cached preview available";
      }catch(Exception ex){if(mine==ceu.generation)image.ToolTip="Preview unavailable: "+ex.Message;}
      finally{ceu.catalogPreviews.Release();}
    }
  }
}
