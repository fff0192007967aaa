/*
 * Edits the list of extra rotation stages in place. Each stage gets a card with a track choice,
 * move and remove buttons, and a car checklist, and an add button appears at the end. Every change
 * mutates the shared rotation list or a stage's car set and then rebuilds the whole editor through
 * the draw closure. rotationTrackAllowed decides which catalogue tracks may appear in the
 * rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

public partial class Garage
{
    private sealed partial class ServerForm
    {
        #region Mod rotation across extra tracks
        public void drawRotation(StackPanel stages, WrapPanel add, List<Dictionary<string, object>> rotationTracks)
        {
            // The closure captures the same arguments, so every handler can rebuild the whole
            // editor after a change.
            Action draw = () => drawRotation(stages, add, rotationTracks);
            stages.Children.Clear();
            for (var i = 0; i < rotation.Count; i++)
            {
                var entry = rotation[i];
                var picked = (HashSet<string>)entry["cars"];
                // The loop variable is copied, because a for loop shares one variable across
                // iterations and the closures would otherwise all see its final value.
                var position = i;
                // Cards are numbered from 2, because the main setup's track is the first.
                var card = owner.Card(stages, "Track " + (i + 2));
                var bar = owner.Bar(card);
                var track = owner.Select("Rotation track " + (i + 2),
                    rotationTracks.Select(x => new Choice(Val(x, "index", null), (B(x, "modded") ? "[Mod] " : "") + S(x, "label", ""), x)),
                    entry["track_index"]);
                owner.Field(bar, "Track / layout", track, 400);
                // Picking a track writes straight into the stage and needs no redraw.
                track.SelectionChanged += delegate { entry["track_index"] = Selected(track).Value; };

                // Move up swaps the stage with its neighbour above. The first stage has no up
                // button and the last has no down button.
                if (i > 0)
                    bar.Children.Add(owner.Btn("Move up", delegate
                    {
                        var other = rotation[position - 1];
                        rotation[position - 1] = entry;
                        rotation[position] = other;
                        draw();
                        return Task.FromResult(0);
                    }, false));
                if (i < rotation.Count - 1)
                    bar.Children.Add(owner.Btn("Move down", delegate
                    {
                        var other = rotation[position + 1];
                        rotation[position + 1] = entry;
                        rotation[position] = other;
                        draw();
                        return Task.FromResult(0);
                    }, false));
                var remove = owner.Btn("Remove", delegate
                {
                    rotation.RemoveAt(position);
                    draw();
                    return Task.FromResult(0);
                }, false);
                remove.VerticalAlignment = VerticalAlignment.Center;
                bar.Children.Add(remove);

                // An empty car set means the main setup's cars. The section opens only when the
                // stage has cars of its own.
                var section = owner.Section(card, picked.Count == 0 ? "Cars · same as the main setup" : "Cars · " + picked.Count + " selected");
                section.IsExpanded = picked.Count > 0;
                var body = (StackPanel)section.Content;
                body.Children.Add(owner.Text("Leave all unticked to use the main setup's cars. Mod cars selected for any stage are uploaded before the server starts.", 12, false));
                var list = new StackPanel();
                body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

                // Cars picked for this stage sort first, then by name.
                var cars = Rows(catalogue, "cars")
                    .OrderByDescending(x => picked.Contains(S(x, "id", "")))
                    .ThenBy(x => S(x, "name", ""));
                foreach (var row in cars)
                {
                    var identifier = S(row, "id", "");
                    var box = owner.Check((B(row, "modded") ? "[Mod] " : "") + S(row, "name", ""), picked.Contains(identifier));
                    list.Children.Add(box);
                    box.Click += delegate
                    {
                        if (box.IsChecked == true) picked.Add(identifier);
                        else picked.Remove(identifier);
                        // The redraw updates the count in the section header and re-sorts the
                        // list.
                        draw();
                    };
                }
            }

            add.Children.Clear();
            // The add button appears only while there are fewer than 8 stages and at least one
            // allowed track. A new stage starts on the first allowed track with an empty car set.
            if (rotation.Count < 8 && rotationTracks.Count > 0)
            {
                add.Children.Add(owner.Btn("Add track to rotation", delegate
                {
                    rotation.Add(D("track_index", Val(rotationTracks.First(), "index", null), "cars", new HashSet<string>()));
                    draw();
                    return Task.FromResult(0);
                }, false));
                return;
            }
            // This note also appears when no track is allowed, even with fewer than 8 stages.
            add.Children.Add(owner.Text("A rotation holds up to 8 extra tracks.", 12, false));
        }

        public static bool rotationTrackAllowed(Dictionary<string, object> track, bool modRotation)
        {
            // With mod rotation off, only tracks whose index is a boxed int qualify. Any other
            // index type is left out.
            return modRotation || Val(track, "index", null) is int;
        }
        #endregion
    }
}
