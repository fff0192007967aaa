using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public partial class Garage : Window
{
  /// <summary>
  /// Builds the vault directly into root. The generation check runs before root is cleared, so a
  /// stale call leaves the page already on screen untouched.
  /// </summary>
  async Task Replays(int mine)
  {
    var d=await Call("replays",null); if(mine!=generation)return;
    root.Children.Clear();
    CenterPage();
    var heading=new StackPanel();heading.Orientation=Orientation.Horizontal;heading.Margin=new Thickness(0,0,0,10);
    var logo=new Border();logo.Width=8;logo.Height=28; logo.CornerRadius=new CornerRadius(2);logo.Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF7A00"));logo.Margin=new Thickness(0,1,12,0);
    heading.Children.Add(logo);heading.Children.Add(Text("Replay Vault",21,true));
    root.Children.Add(heading);
    root.Children.Add(Text("Local timeline · shared timeline · memory recordings · exports",12,false));
    var bar=Bar(root);var search=Input("Search",null,false);search.Width=280;search.Margin=new Thickness(16,0,0,8);bar.Children.Add(search);bar.Children.Add(Btn("Reveal folder",async delegate{await Act("replays/reveal",null,"Replay folder opened",false);},false));
    Section(root,"Open replays");Section(root,"Recorded replays");var active=Section(root,"Active recording");Section(root,"Clips");
    // Headers and keys pair by position, so the Browser column shows each row's scope value and
    // Length shows length.
    var rows=Rows(d,"rows");var table=Grid(new [] { "Title","State","Length","Browser","Owner","Size","Expires","Notes" },new object[] { "title","state","length","scope","owner","size","expires","notes" },rows);
    // Filtering matches the search text against each row's serialized JSON, so keys and every
    // field value are searchable, ignoring case.
    search.TextChanged+=delegate(object sender,TextChangedEventArgs e){table.ItemsSource=rows.Where(x=>json.Serialize(x).IndexOf(search.Text,StringComparison.OrdinalIgnoreCase)>=0).ToList();};
    // Buttons that act on a row call throwSelect when nothing is selected instead of sending an
    // empty id.
    Func<Dictionary<string,object>> selected = delegate{ return table.SelectedItem as Dictionary<string,object> ?? throwSelect(); };
    // Each button resolves the selected row only when clicked; a selected row without an id sends
    // an empty id.
    Bar(root).Children.Add(Btn("Open in replay player",async delegate{await Act("replays/watch",D(new object[]{"id",S(selected(),"id","")}),"Replay opened",false);}));
    Bar(root).Children.Add(Btn("Open in Explorer",async delegate{await Act("replays/reveal",D(new object[]{"id",S(selected(),"id","")}),"Replay selected in Explorer",false);}));
    Bar(root).Children.Add(Btn("Make portable replay copy",async delegate{await Act("replays/keep",D(new object[]{"id",S(selected(),"id","")}),"Saved copy kept",true);}));
  }
}
