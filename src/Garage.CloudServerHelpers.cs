/*
 * Static helpers for the cloud hosting page: show one panel of a set, match a catalogue track to a
 * saved profile by name and layout, and compare a track's index as text, plus the entry that opens
 * Host for VPS hosting.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ListBox = System.Windows.Controls.ListBox;

public partial class Garage
{
    #region Cloud page helpers
    static void showPanel(UIElement[] panels, int index)
    {
        // An index outside the array, such as -1, collapses every panel.
        for (var i = 0; i < panels.Length; i++)
            panels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
    }

    static bool matchesSavedTrack(Dictionary<string, object> saved, Dictionary<string, object> track)
    {
        // An empty saved track name never matches, even against a track with an empty name.
        return S(saved, "track_name", "") != ""
            && S(track, "track", "") == S(saved, "track_name", "")
            && S(track, "layout", "") == S(saved, "track_layout", "");
    }

    static bool hasIndex(Dictionary<string, object> track, object index)
    {
        // Both sides are compared as strings, so an int 3 and the text "3" match.
        return S(track, "index", "") == Convert.ToString(index);
    }
    #endregion

    Task ShowVpsHosting()
    {
        // The flag is cleared before navigating, so Host opens with hosting on this PC switched
        // off.
        hostOnThisPC = false;
        return Navigate("Host");
    }
}
