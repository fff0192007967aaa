/*
 * Builds the livery studio page: it fetches designer state, then lays out vehicle and surface
 * selectors, a 512-pixel canvas hosting the paint surface under a UV guide, painting tools, save
 * and export actions, and a library of saved snapshots. The draft fields (draftModel, draftBatch,
 * draftName, draftProject, draftPaint, draftDirty) belong to the Garage instance, so a draft
 * outlives any single build of the page. LoadSurface fetches geometry for a model and batch,
 * records them as the loaded draft and draws the guide. Saving and exporting require the selectors
 * to match the last loaded surface. Loading a library livery fills the draft fields and navigates
 * again so the page is rebuilt from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

public partial class Garage
{
    async Task Designer(int mine)
    {
        var state = await Call("designer");
        // After the await, a build whose token no longer equals generation stops here and adds
        // nothing to page.
        if (generation != mine) return;
        page.Children.Add(Text("Livery studio", 24, true));
        page.Children.Add(Text("Native UV painter · library snapshots · export to your saved EVO vehicles, including compatible mod cars.", 13, false));
        var actions = Bar(page);
        var open = Btn("Open FORC3 Designer", async delegate { await Act("designer/action", D("action", "launch"), "FORC3 opened", false); });
        // The launch button stays disabled unless the state reports designer_installed.
        open.IsEnabled = B(state, "designer_installed");
        actions.Children.Add(open);
        actions.Children.Add(Btn("Open exported liveries", async delegate { await Act("designer/action", D("action", "folder"), "Export folder opened", false); }));

        var left = new StackPanel(); var right = new StackPanel(); page.Children.Add(Split(left, right));
        var setup = Card(left, "Vehicle and paint"); var rows = Rows(state, "cars");
        // A model already recorded in draftModel wins over the server's selection, so a rebuilt
        // page keeps the draft's vehicle.
        var selected = draftModel != "" ? draftModel : S(state, "selected");
        var cars = Select("Livery vehicle", rows.Select(delegate(Dictionary<string, object> x) { return new Choice(S(x, "label"), S(x, "model")); }), selected); setup.Children.Add(cars);
        var batches = new ComboBox(); Field(setup, "Paint surface", batches, 270);
        var saved = new ComboBox(); Field(setup, "Saved vehicle instance", saved, 270);
        var enable = Check("Enable external liveries for this loose mod", false); setup.Children.Add(enable);
        // Renaming clears draftProject, so no saved snapshot id stands for the renamed draft until
        // the next save, and marks it dirty.
        var name = Input("Livery name", draftName, false); Field(setup, "Livery name", name, 270); name.TextChanged += delegate { draftProject = ""; draftDirty = true; };

        var canvasCard = Card(right, "Paint canvas");
        // The 512 size matches the factor LoadSurface scales UV coordinates by; changing one
        // without the other misaligns the guide.
        var canvas = new Grid { Width = 512, Height = 512, Background = new SolidColorBrush(Color.FromRgb(45, 47, 46)), HorizontalAlignment = HorizontalAlignment.Left, ClipToBounds = true }; canvasCard.Children.Add(canvas);
        if (draftPaint == null) draftPaint = new PaintSurface();
        // draftPaint is reused across builds and a WPF element can have only one parent, so it is
        // detached from the previous page's panel first.
        if (draftPaint.Parent is Panel) ((Panel)draftPaint.Parent).Children.Remove(draftPaint);
        canvas.Children.Add(draftPaint);
        // Removing before adding keeps a single MarkPaintDirty handler on the reused surface
        // instead of one more per rebuild.
        draftPaint.MouseLeftButtonDown -= MarkPaintDirty;
        draftPaint.MouseLeftButtonDown += MarkPaintDirty;
        // The guide ignores hit testing so clicks reach the paint surface beneath it, and is added
        // after draftPaint so it draws on top.
        var guide = new System.Windows.Shapes.Path { Stroke = new SolidColorBrush(Color.FromArgb(140, 115, 230, 160)), StrokeThickness = .55, IsHitTestVisible = false };
        canvas.Children.Add(guide); var info = Text("Load a paint surface to see its UV guide.", 12, false); canvasCard.Children.Add(info);
        var load = Btn("Load vehicle surface", delegate { return LoadSurface(guide, info, Convert.ToString(Selected(cars).Value), Convert.ToString(Selected(batches).Value)); }, true); setup.Children.Add(load);
        // While ignore is set, selection changes do not trigger a surface load.
        batches.SelectionChanged += async delegate { if (!ignore) await LoadSurface(guide, info, Convert.ToString(Selected(cars).Value), Convert.ToString(Selected(batches).Value)); };

        var tools = Card(left, "Tools");
        var color = Input("Brush colour", "#FFFFFF", false); Field(tools, "Colour · #RRGGBB", color, 260); color.LostFocus += delegate { draftDirty = true; };
        var toolBar = Bar(tools); toolBar.Children.Add(Btn("Brush", async delegate { draftDirty = true; draftPaint.Tool = "brush"; await Task.CompletedTask; }, true)); toolBar.Children.Add(Btn("Eraser", async delegate { draftDirty = true; draftPaint.Tool = "eraser"; await Task.CompletedTask; }, false)); toolBar.Children.Add(Btn("Undo", async delegate { if (draftPaint.Undo()) { draftDirty = true; status.Text = "Reverted"; } else status.Text = "Nothing to revert"; await Task.CompletedTask; }, false));
        // Both sliders start from the surface's current values, so a rebuilt page shows the
        // settings already in use; size snaps to whole values from 1 to 160.
        var size = new Slider { Minimum = 1, Maximum = 160, Value = draftPaint.BrushSize, TickFrequency = 1, IsSnapToTickEnabled = true }; Field(tools, "Brush size (texture pixels)", size, 260); size.ValueChanged += delegate { draftDirty = true; draftPaint.BrushSize = size.Value; };
        var opacity = new Slider { Minimum = .05, Maximum = 1, Value = draftPaint.OpacityAmount }; Field(tools, "Opacity", opacity, 260); opacity.ValueChanged += delegate { draftDirty = true; draftPaint.OpacityAmount = opacity.Value; };
        var text = Input("Paint text", "", false); Field(tools, "Text · placed near canvas centre", text, 260);
        var textBar = Bar(tools);
        // 256, 256 is the centre of the 512-pixel canvas.
        textBar.Children.Add(Btn("Add text", async delegate { draftDirty = true; draftPaint.Text(text.Text, 256, 256, 48); await Task.CompletedTask; }, false));
        textBar.Children.Add(Btn("Fill", async delegate { draftDirty = true; draftPaint.Fill(P(color.Text)); await Task.CompletedTask; }, false));
        textBar.Children.Add(Btn("Clear", async delegate { draftDirty = true; draftPaint.Clear(); await Task.CompletedTask; }, false));
        var uv = Check("Show UV guide", true); tools.Children.Add(uv); uv.Click += delegate { guide.Visibility = uv.IsChecked == true ? Visibility.Visible : Visibility.Collapsed; };
        // The first check catches selectors changed after loading: with car A loaded and car B now
        // selected, draftModel is A while the selector says B, so it throws. On success the PNG
        // goes up as base64 and the returned id becomes draftProject while the dirty flag clears.
        Func<Task<string>> saveProject = async delegate()
        {
            if (Convert.ToString(Selected(cars).Value) != draftModel || Convert.ToString(Selected(batches).Value) != draftBatch) throw new InvalidOperationException("Load the selected vehicle surface before saving or exporting.");
            if (draftModel == "" || draftBatch == "") throw new InvalidOperationException("Load a vehicle surface first.");
            if (name.Text.Trim() == "") throw new InvalidOperationException("Name your livery first.");
            var snapshot = await Call("designer/save", D("model", draftModel, "batch", draftBatch, "name", name.Text, "png", Convert.ToBase64String(draftPaint.Png())));
            draftProject = S(snapshot, "id"); draftDirty = false; return draftProject;
        };
        var saveExport = Bar(canvasCard);
        saveExport.Children.Add(Btn("Save to library", new Func<Task>(async delegate { await saveProject(); status.Text = "Livery snapshot saved"; }), true));
        saveExport.Children.Add(MenuButton("Import / export", MenuAction("Import PNG", Import), MenuAction("Export PNG", Export), MenuAction("Export to vehicle", async delegate
        {
            // Export saves first so draftProject names a snapshot holding the current paint, not
            // an older one.
            await saveProject();
            await Act("designer/export", D("id", draftProject, "saved_car", Selected(saved).Value, "enable_mod", enable.IsChecked == true), "Livery exported to selected saved vehicle; originals backed up");
        })));
        canvasCard.Children.Add(Text("Close EVO before exporting. The car must support external liveries and have a saved vehicle instance. UV guides are excluded from PNGs.", 12, false));

        var librarySection = Section(right, "Saved livery library"); var libraryBody = (StackPanel)librarySection.Content;
        // Entries are labelled by nice and valued by id; nothing is preselected.
        var projects = Select("Saved livery", Rows(state, "projects").Select(delegate(Dictionary<string, object> x) { return new Choice(S(x, "nice"), S(x, "id")); }), null); libraryBody.Children.Add(projects); Bar(libraryBody).Children.Add(Btn("Load library livery", async delegate
        {
            // An empty value means no library entry is chosen.
            var choice = Selected(projects); if (Convert.ToString(choice.Value) == "") throw new InvalidOperationException("Choose a library livery first.");
            var project = await Call("designer/project", D("id", choice.Value));
            // The project is fetched before the confirmation, so declining still costs the request
            // but leaves the draft untouched.
            if (draftDirty && MessageBox.Show(this, "Replace unsaved paint?", "Load livery", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Navigating rebuilds the page, where draftModel preselects the vehicle and draftName
            // fills the name field.
            draftModel = S(project, "model"); draftBatch = S(project, "batch"); draftName = S(project, "name"); draftProject = Convert.ToString(choice.Value); draftPaint.Load(Convert.FromBase64String(S(project, "png")), true); draftDirty = false; await Navigate("Liveries");
        }));
    }

    async Task LoadSurface(System.Windows.Shapes.Path guide, TextBlock info, string model, string batch)
    {
        var geometry = await Call("designer/geometry", D("model", model, "batch", batch));
        // The user may have left the Liveries page during the request; writing the draft or the
        // guide then would touch a view that is gone.
        if (current != "Liveries") return;
        // The batch comes from the server reply, not the request argument, so draftBatch reflects
        // the surface actually loaded; draftModel records the vehicle it belongs to.
        draftModel = model; draftBatch = S(geometry, "batch");
        var path = new StreamGeometry();
        // Each entry of lines is read as x1, y1, x2, y2 in UV units and scaled by 512; entries of
        // any other length are skipped. For example [0.5, 0, 0.5, 1] draws a vertical line from
        // (256, 0) to (256, 512). Figures are neither filled nor closed.
        using (var context = path.Open()) foreach (object rawLine in Arr(geometry, "lines"))
            {
                double[] values = ((System.Collections.IEnumerable)rawLine).Cast<object>().Select(x => Convert.ToDouble(x)).ToArray();
                if (values.Length != 4) continue;
                context.BeginFigure(new Point(values[0] * 512, values[1] * 512), false, false);
                context.LineTo(new Point(values[2] * 512, values[3] * 512), true, false);
            }
        // Freezing makes the geometry immutable before it is assigned; the info line joins the
        // server label, the loaded batch and whether usable UVs exist.
        path.Freeze(); guide.Data = path; info.Text = S(geometry, "label") + " · " + draftBatch + " · " + (B(geometry, "has_uv") ? "UV guide loaded" : "No usable UVs on this surface");
    }
}
