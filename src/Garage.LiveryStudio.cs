/*
 * Builds the livery painter: vehicle and surface pickers, a preview canvas holding a paint surface
 * under a UV guide, paint tools, and save, export, publish and per-account enable actions. Draft
 * state lives in Garage fields (draftPaint, draftModel, draftBatch, draftProject, draftDirty,
 * draftName) rather than in the page, so rebuilding the page keeps an unsaved drawing. Steps must
 * run in order: "Load vehicle surface" sets draftModel and fills the surface list, LiveryGuide
 * records the loaded surface in draftBatch, and saving refuses unless both still match the
 * pickers. DesignerScope holds the same controls as fields and has handler methods that repeat the
 * inline handlers' steps against its owner's draft state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

public partial class Garage : Window {
  /// <summary>
  /// mine is the generation token from the caller; a reply that arrives after generation has moved
  /// on is dropped.
  /// </summary>
  async Task LiveriesPage(int mine) {
    Dictionary<string,object> d = await Call("designer/projects",null);
    if(mine!=generation)return;PageTitle("",null);
    StackPanel left = new StackPanel();StackPanel right = new StackPanel();page.Children.Add(Split(left,right,390));
    // VehicleCombo preselects the vehicle of the loaded draft, so returning to the page keeps that
    // vehicle selected.
    StackPanel setup = Card(left,"Choose vehicle, application, and orientation");ComboBox cars=VehicleCombo(Rows(d,"cars"));
    cars.Width=360;Field(setup,"Vehicle",cars,360);
    ComboBox batches=new ComboBox();batches.Width=360;
    Field(setup,"Body, window, interior, or wheel",batches,360);
    ComboBox saved=new ComboBox{Width=360};Field(setup,"Saved paint",saved,360);
    // The preview, canvas, paint surface and guide all share the 360 × 200 size, and guide
    // coordinates are scaled to it.
    Border preview=new Border{Width=360,Height=200,Background=Brushes.White,Margin=new Thickness(0,0,0,8)};Canvas canvas=new Canvas{Width=360,Height=200};preview.Child=canvas;setup.Children.Add(preview);
    // The paint surface outlives the page so unsaved strokes stay; an element has one parent, so it
    // leaves the old canvas first. It fills the canvas under the guide, and a stroke marks the draft
    // dirty (one handler, however often the page is built; added for handled clicks too, since the
    // surface marks its own click handled).
    if(draftPaint==null)draftPaint=new PaintSurface();if(draftPaint.Parent is Panel)((Panel)draftPaint.Parent).Children.Remove(draftPaint);
    draftPaint.Width=canvas.Width;draftPaint.Height=canvas.Height;canvas.Children.Add(draftPaint);draftPaint.RemoveHandler(MouseLeftButtonDownEvent,(System.Windows.Input.MouseButtonEventHandler)MarkPaintDirty);draftPaint.AddHandler(MouseLeftButtonDownEvent,(System.Windows.Input.MouseButtonEventHandler)MarkPaintDirty,true);
    // The guide is added after the surface, so it draws on top. It ignores hit testing so that
    // strokes still reach the surface beneath it.
    Path guide=new Path{Stroke=Brushes.Black,StrokeThickness=1,IsHitTestVisible=false};canvas.Children.Add(guide);TextBlock info=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};setup.Children.Add(info);
    // The guide is only reloaded when a vehicle has been loaded and a surface is selected. Errors
    // are reported through Error because an exception from an async event handler would otherwise
    // go unhandled.
    batches.SelectionChanged+=async(_,__)=>{if(batches.SelectedIndex<0||draftModel=="")return;try{await LiveryGuide(guide,info,draftModel,Convert.ToString(Selected(batches).Value));}catch(Exception error){Error(error);}};
    WrapPanel actions=Bar(setup);StackPanel controls=Card(left,"Owner–only paint actions");CheckBox enable=new CheckBox{Content="Enable selected paint for my account",IsChecked=false,Margin=new Thickness(0,7,0,9)};controls.Children.Add(enable);
    actions.Children.Add(Btn("Load vehicle surface",async()=>{
      string model=Convert.ToString(Selected(cars).Value);
      // Asks for confirmation only when switching to a different vehicle while the draft has
      // unsaved strokes; reloading the same vehicle never asks.
      if(draftModel!=""&&draftModel!=model&&draftDirty&&MessageBox.Show(this,"Discard unsaved paint when changing vehicle?","Change vehicle",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
      Dictionary<string,object> geometry=await Call("designer/geometry",D("model",model));
      // Any previous saved project id is cleared, so publishing now needs a fresh save.
      draftProject="";
      // Only a change of vehicle resets the surface, the dirty flag and draftBatch. Reloading the
      // same vehicle keeps the strokes and the previous surface name.
      if(draftModel!=model){draftPaint.Fill(true);draftDirty=false;draftModel=model;draftBatch="";}
      batches.Items.Clear();
      foreach(object batch in Arr(geometry,"batches"))batches.Items.Add(new Choice(batch,Convert.ToString(batch),null));
      // Reselects the surface the draft was on. Example: draftBatch "body" is in the list, so it
      // is selected again; otherwise nothing matches and the next line picks the first. Since
      // draftModel is already set, this selection change also runs the batch handler above.
      batches.SelectedItem=batches.Items.Cast<Choice>().FirstOrDefault(x=>Convert.ToString(x.Value)==draftBatch);
      if(batches.SelectedIndex<0&&batches.Items.Count>0)batches.SelectedIndex=0;
      saved.Items.Clear();
      // Saved paints come from the selected vehicle's row, not from the geometry reply.
      foreach(Dictionary<string,object> paint in Rows(Selected(cars).Data,"saved"))saved.Items.Add(new Choice(S(paint,"id",""),S(paint,"label",""),null));
      if(saved.Items.Count>0)saved.SelectedIndex=0;
      // Enabling is allowed only when the geometry reply sets can_enable, and it always starts
      // unchecked after a load.
      enable.IsEnabled=B(geometry,"can_enable");enable.IsChecked=false;
      await LiveryGuide(guide,info,model,Convert.ToString(Selected(batches).Value));},true));
    // Sends the selected saved paint id only when the enable box is checked; otherwise an empty
    // list, with stock false in both cases.
    actions.Children.Add(Btn("Save enabled liveries",()=>Act("car/shares",D("car",Convert.ToString(Selected(cars).Value),"liveries","enable","stock",false,"paints",enable.IsChecked==true?new[]{Convert.ToString(Selected(saved).Value)}:new string[0]),"Liveries saved for this account",true),true));
    // The same request with stock true returns the vehicle to its stock look.
    actions.Children.Add(Btn("Reset to stock",()=>Act("car/shares",D("car",Convert.ToString(Selected(cars).Value),"liveries","enable","stock",true),"Vehicle reset to stock",true))); controls.Children.Add(Text("Everyone else keeps the stock vehicle. You can also disable one of your saved paint jobs at any time.",12,false));
    // Each keystroke copies the name into draftName.
    StackPanel simple=Card(left,"Simple paint");TextBox name=Input("Name your livery","",false);name.TextChanged+=(_,__)=>draftName=name.Text;simple.Children.Add(name);
    // The colour box starts with the surface's current colour. Text that ColorConverter cannot
    // parse leaves the colour unchanged, resets the box to white and shows an example.
    TextBox color=Input("Colour",draftPaint.PaintColor.ToString(),false);simple.Children.Add(color);Button useColour=Btn("Use this colour",null,false);useColour.Click+=(_,__)=>{try{draftPaint.PaintColor=(Color)ColorConverter.ConvertFromString(color.Text);}catch(FormatException){color.Text="#FFFFFF";status.Text="Use a colour such as #26DF94";}};
    WrapPanel pen=Bar(simple);pen.Children.Add(useColour);
    pen.Children.Add(Btn("Blank white",FillDraftWhole,false));
    pen.Children.Add(Btn("Brush",SelectBrush,false));pen.Children.Add(Btn("Eraser",SelectEraser,false));pen.Children.Add(Btn("Undo",UndoPaint,false));pen.Children.Add(Btn("Fill",FillDraft,false));
    WrapPanel files=Bar(simple);files.Children.Add(Btn("Import PNG",ImportPng,false));files.Children.Add(Btn("Export PNG",ExportPng,false));
    // Brush size runs from 1 to 612 (18 × 34); both sliders start at what the surface uses.
    Slider size=new Slider{Minimum=1,Maximum=18*34,Value=draftPaint.BrushSize};size.ValueChanged+=(_,__)=>draftPaint.BrushSize=size.Value;Field(left,"Brush size",size,360);
    // Opacity runs from 0 to 1. Adding text marks the draft dirty here, because it does not pass
    // through the mouse handler that marks strokes.
    Slider opacity=new Slider{Minimum=0,Maximum=1,Value=draftPaint.OpacityAmount};opacity.ValueChanged+=(_,__)=>draftPaint.OpacityAmount=opacity.Value;Field(left,"Transparency",opacity,360);TextBox text=Input("Add text (for example a name or number)","",false);simple.Children.Add(text);Bar(simple).Children.Add(Btn("Add text to this vehicle",()=>{draftPaint.AddText(text.Text);draftDirty=true;return Task.FromResult(0);},false));
    // Hidden only hides the guide; it stays on the canvas and keeps its place.
    CheckBox uv=new CheckBox{Content="Show EVO's Money Highway grid",IsChecked=true};uv.Click+=(_,__)=>{guide.Visibility=uv.IsChecked==true?Visibility.Visible:Visibility.Hidden;};simple.Children.Add(uv);
    // The checks run in order: the pickers must still show the loaded vehicle and surface (for
    // example, picking another vehicle without loading it throws), a surface must be loaded, and
    // the name must be non-blank. On success the returned id becomes draftProject and the draft is
    // no longer dirty.
    Func<Task<string>> saveProject=async delegate(){if(Convert.ToString(Selected(cars).Value)!=draftModel||Convert.ToString(Selected(batches).Value)!=draftBatch)throw new InvalidOperationException("Load the selected vehicle surface before saving or exporting.");if(draftModel==""||draftBatch=="")throw new InvalidOperationException("Load a vehicle surface first.");if(name.Text.Trim()=="")throw new InvalidOperationException("Name your livery first.");Dictionary<string,object> result=await Call("designer/save",D("model",draftModel,"batch",draftBatch,"name",name.Text,"png",Convert.ToBase64String(draftPaint.Png())));draftProject=S(result,"id","");draftDirty=false;return draftProject;};
    actions.Children.Add(Btn("Save my livery",async()=>{await saveProject();status.Text="Livery snapshot saved";},true));
    // Export saves first, so the project id it sends belongs to the current strokes.
    actions.Children.Add(Btn("Export for players",async()=>{await saveProject();await Act("designer/export",D("project",draftProject),"Livery exported",false);}));
    // Publish sends whatever draftProject holds, which is empty after loading a surface until the
    // livery is saved.
    actions.Children.Add(Btn("Publish to the garage",()=>Act("designer/publish",D("project",draftProject),null,false),true));
    // With "" as the selection, Combo selects the first saved livery if there is one.
    ComboBox projects=Combo(Rows(d,"projects"),"",false);Field(right,"Saved liveries",projects,360);
    // SelectedValue is null only when the list has no entries.
    Bar(right).Children.Add(Btn("Load saved livery",async()=>{if(projects.SelectedValue==null){MessageBox.Show(this,"You do not have a saved livery for this vehicle surface yet.");return;}await Act("designer/saved",D("project",Convert.ToString(projects.SelectedValue)),null,false);},false));
  }
  /// <summary>
  /// Loads the UV guide of one surface of a vehicle and draws it on the canvas the guide lies on;
  /// the surface the reply names becomes draftBatch, which saving checks.
  /// </summary>
  async Task LiveryGuide(Path guide,TextBlock info,string model,string batch){
    // The request names both the model and the surface, unlike the load in LiveriesPage, which
    // sends the model only.
    Dictionary<string,object> geometry=await Call("designer/geometry",D("model",model,"batch",batch));
    // The page may have been left while the request ran.
    if(current!="Liveries")return;
    // The reply's batch name wins over the requested one, which is used only when the reply has
    // none. The guide must sit directly inside a Canvas, whose size scales the lines: for example
    // [0.5,0,0.5,1] on 360 × 200 becomes a vertical line from (180,0) to (180,200).
    draftBatch=S(geometry,"batch",batch);Canvas canvas=(Canvas)guide.Parent;StreamGeometry lines=new StreamGeometry();
    // Line ends come as 0..1 coordinates and are scaled to the canvas; entries without four numbers
    // are skipped.
    using(StreamGeometryContext context=lines.Open())foreach(object raw in Arr(geometry,"lines")){double[] v=((System.Collections.IEnumerable)raw).Cast<object>().Select(x=>Convert.ToDouble(x)).ToArray();if(v.Length!=4)continue;context.BeginFigure(new Point(v[0]*canvas.Width,v[1]*canvas.Height),false,false);context.LineTo(new Point(v[2]*canvas.Width,v[3]*canvas.Height),true,false);}
    // Freezing makes the finished geometry read-only. Example: label "Coupe", batch "body", has_uv
    // true shows "Coupe · body · UV guide loaded".
    lines.Freeze();guide.Data=lines;info.Text=S(geometry,"label","")+" · "+draftBatch+" · "+(B(geometry,"has_uv")?"UV guide loaded":"No usable UVs on this surface");
  }
  /// <summary>The vehicles to paint: the value is the vehicle id, the row (with its "saved" paints) rides along; the loaded draft's vehicle is preselected.</summary>
  ComboBox VehicleCombo(List<Dictionary<string,object>> rows){return Select("Vehicle",rows.Select(ToCarChoice),draftModel);}
  /// <summary>
  /// A list of rows shown by label (else name, else id) whose SelectedValue is the row id; selects
  /// the row whose id is selected, else the first.
  /// </summary>
  ComboBox Combo(List<Dictionary<string,object>> rows,string selected,bool editable){
    // SelectedValuePath "Tag" makes SelectedValue return the row id stored in each item's Tag.
    ComboBox c=new ComboBox{SelectedValuePath="Tag",IsEditable=editable,MinWidth=160};
    // Example: the row {name:"Main", id:"7"} shows "Main" with Tag "7"; a row with only an id
    // shows the id.
    foreach(Dictionary<string,object> x in rows)c.Items.Add(new ComboBoxItem{Content=S(x,"label",S(x,"name",S(x,"id",""))),Tag=S(x,"id","")});
    // A selected id that is not in the list falls back to the first item; an empty list leaves the
    // selection at -1.
    c.SelectedItem=c.Items.Cast<ComboBoxItem>().FirstOrDefault(x=>(string)x.Tag==selected);if(c.SelectedIndex<0&&c.Items.Count>0)c.SelectedIndex=0;return c;
  }
    private sealed partial class DesignerScope
    {
        /// <summary>
        /// Every control field must be set before any handler runs; the handlers read them without
        /// null checks.
        /// </summary>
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
        /// <summary>
        /// The Garage whose draft fields, Call and status text all the handlers use.
        /// </summary>
        public Garage owner;

        /// <summary>
        /// Keeps draftName equal to the name box after every change.
        /// </summary>
        public void OnNameChanged(object s, TextChangedEventArgs e)
        {
            this.owner.draftName = this.name.Text;
        }

        public async Task LoadVehicle()
        {
            string model = Convert.ToString(Selected(this.cars).Value);
            // Confirmation is needed only when changing to a different vehicle while unsaved
            // strokes exist.
            if (this.owner.draftModel != "" && this.owner.draftModel != model && this.owner.draftDirty && MessageBox.Show(this.owner, "Discard unsaved paint when changing vehicle?", "Change vehicle", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            Dictionary<string, object> geometry = await this.owner.Call("designer/geometry", D(new object[] { "model", model }));
            this.owner.draftProject = "";
            // Only a new vehicle resets the surface and clears the dirty flag and surface name.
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
            // Reselects the surface named by draftBatch; if none matches, the next line falls back
            // to the first.
            this.batches.SelectedItem = this.batches.Items.Cast<Choice>().FirstOrDefault(delegate(Choice x) { return Convert.ToString(x.Value) == this.owner.draftBatch; });
            if (this.batches.SelectedIndex < 0 && this.batches.Items.Count > 0) this.batches.SelectedIndex = 0;
            this.saved.Items.Clear();
            foreach (Dictionary<string, object> row in Rows(Selected(this.cars).Data, "saved"))
                this.saved.Items.Add(new Choice(S(row, "id", ""), S(row, "label", "")));
            if (this.saved.Items.Count > 0) this.saved.SelectedIndex = 0;
            // The enable box follows the reply's can_enable flag and starts unchecked after each
            // load.
            this.enable.IsEnabled = B(geometry, "can_enable");
            this.enable.IsChecked = false;
            // LiveryGuide sets draftBatch from its reply, which saving later compares with the
            // picker.
            await this.owner.LiveryGuide(this.guide, this.info, model, Convert.ToString(Selected(this.batches).Value));
        }

        /// <summary>
        /// Being async void, this handler catches its own errors and passes them to Error, since
        /// nothing awaits it.
        /// </summary>
        public async void OnBatchChanged(object s, SelectionChangedEventArgs e)
        {
            if (this.batches.SelectedIndex < 0 || this.owner.draftModel == "") return;
            try { await this.owner.LiveryGuide(this.guide, this.info, this.owner.draftModel, Convert.ToString(Selected(this.batches).Value)); }
            catch (Exception ex) { this.owner.Error(ex); }
        }

        /// <summary>
        /// Text that ColorConverter cannot parse resets the box to white and shows an example
        /// colour in the status line.
        /// </summary>
        public void OnColorApplied(object s, RoutedEventArgs e)
        {
            try { this.owner.draftPaint.PaintColor = (System.Windows.Media.Color) System.Windows.Media.ColorConverter.ConvertFromString(this.color.Text); }
            catch (FormatException)
            {
                this.color.Text = "#FFFFFF";
                this.owner.status.Text = "Use a colour such as #26DF94";
            }
        }

        /// <summary>
        /// Copies the slider value into the surface's brush size on each change.
        /// </summary>
        public void OnSizeChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            this.owner.draftPaint.BrushSize = this.size.Value;
        }

        public void OnOpacityChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            this.owner.draftPaint.OpacityAmount = this.opacity.Value;
        }

        /// <summary>
        /// Adding text marks the draft dirty and returns an already completed Task, so it can be
        /// used where an awaitable action is expected.
        /// </summary>
        public Task AddText()
        {
            this.owner.draftPaint.AddText(this.text.Text);
            this.owner.draftDirty = true;
            return Task.FromResult(0);
        }

        /// <summary>
        /// Hidden keeps the guide in the canvas layout and only stops it being drawn.
        /// </summary>
        public void OnGuideToggled(object s, RoutedEventArgs e)
        {
            this.guide.Visibility = this.uv.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
