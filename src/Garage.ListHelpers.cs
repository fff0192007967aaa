/*
 * Small helpers that the Garage window passes to LINQ queries, list bindings and commands.
 * Projections turn dictionary records into Choice items, which carry a value, display text and
 * usually the source record. Predicates filter records or match the current selection, and
 * identity selectors serve as grouping or distinct keys. Paint actions change the draft paint
 * surface and return completed tasks so they fit an async command shape; the ones that change the
 * image set draftDirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

public partial class Garage : Window
{
    /// <summary>
    /// Matches the exact header text, so renaming the expander's header makes this return false.
    /// </summary>
    static bool IsRaceExpander(Expander e) { return Convert.ToString(e.Header) == "Race and opponents"; }

    static Choice ToNamedChoice(Dictionary<string, object> x) { return new Choice(S(x, "id", ""), S(x, "name", ""), x); }

    static Choice ToSetupChoice(Dictionary<string, object> x) { return new Choice(S(x, "id", ""), S(x, "car", "") + " / " + S(x, "track", "") + " / " + S(x, "name", ""), x); }

    /// <summary>
    /// Only the last extension counts, compared in lower case, so "Car.ZIP" and "mod.tar.gz"
    /// (extension ".gz") are both rejected.
    /// </summary>
    static bool IsNotArchive(string x) { return !new[] { ".zip", ".tar", ".tgz", ".gz" }.Contains(Path.GetExtension(x).ToLowerInvariant()); }

    static string[] ToSingleArray(string x) { return new[] { x }; }

    static List<object> ToFieldList(object field) { return ((System.Collections.IEnumerable)field).Cast<object>().ToList(); }

    /// <summary>
    /// These four checks read only the first element, so each list needs at least one entry.
    /// </summary>
    static bool IsResponseField(List<object> fields) { return Convert.ToString(fields[0]) == "ResponseSeconds"; }
    static bool IsTransitionField(List<object> fields) { return Convert.ToString(fields[0]) == "TransitionSeconds"; }
    static bool IsDirectionField(List<object> fields) { return Convert.ToString(fields[0]) == "DirectionSeconds"; }
    static bool IsVelocityLagField(List<object> fields) { return Convert.ToString(fields[0]) == "VelocityLag"; }

    /// <summary>
    /// The name is both the value and the label, and only non-builtin presets get a suffix: a
    /// custom preset "Wet" shows as "Wet (custom)".
    /// </summary>
    static Choice ToPresetChoice(Dictionary<string, object> x) { return new Choice(S(x, "name", ""), S(x, "name", "") + (B(x, "builtin") ? "" : " (custom)"), x); }

    static bool IsDecodable(Dictionary<string, object> x) { return B(x, "decodable"); }

    /// <summary>
    /// When "label" is absent the file name is shown instead, and no source record is attached.
    /// </summary>
    static Choice ToFileChoice(Dictionary<string, object> x) { return new Choice(S(x, "file", ""), S(x, "label", S(x, "file", "")), null); }

    static Choice ToLabelChoice(Dictionary<string, object> x) { return new Choice(S(x, "id", ""), S(x, "label", ""), x); }

    /// <summary>
    /// The value is whatever Val returns for "index", with null as the fallback, rather than a
    /// string.
    /// </summary>
    static Choice ToIndexChoice(Dictionary<string, object> x) { return new Choice(Val(x, "index", null), S(x, "label", ""), x); }

    bool IsChallengeInCategory(Dictionary<string, object> x) { return S(x, "category", "") == challengeCategory; }

    /// <summary>
    /// Builds a two-line label, for example "Sprint" then "GT3 · Monza / GP · 12 drivers", with "0"
    /// drivers when "entrants" is missing.
    /// </summary>
    static Choice ToChallengeChoice(Dictionary<string, object> x) { return new Choice(S(x, "id", ""), S(x, "title", "") + "\n" + S(x, "car_label", "") + " · " + S(x, "track", "") + " / " + S(x, "layout", "") + " · " + S(x, "entrants", "0") + " drivers", x); }

    /// <summary>
    /// Compares the string form of the Choice value, so a non-string id still matches its text.
    /// </summary>
    bool IsSelectedChallenge(Choice x) { return Convert.ToString(x.Value) == challengeId; }

    bool IsCurrentChallenge(Choice x) { return Convert.ToString(x.Value) == challengeId; }

    static Choice ToNamedOption(Dictionary<string, object> x) { return new Choice(S(x, "id", ""), S(x, "name", ""), x); }

    static Choice ToLabelOption(Dictionary<string, object> x) { return new Choice(S(x, "id", ""), S(x, "label", ""), x); }

    Task SelectBrush() {
        draftPaint.Eraser = false;
        status.Text = "Brush selected";
        return Task.FromResult(0);
    }

    Task SelectEraser() {
        draftPaint.Eraser = true;
        status.Text = "Eraser selected";
        return Task.FromResult(0);
    }

    /// <summary>
    /// Undo counts as a change, so the draft is marked dirty even if there was nothing to undo.
    /// </summary>
    Task UndoPaint() {
        draftPaint.Undo();
        draftDirty = true;
        return Task.FromResult(0);
    }

    Task FillDraft() {
        draftPaint.Fill(false);
        draftDirty = true;
        return Task.FromResult(0);
    }

    /// <summary>
    /// Differs from FillDraft only in passing true to Fill.
    /// </summary>
    Task FillDraftWhole() {
        draftPaint.Fill(true);
        draftDirty = true;
        return Task.FromResult(0);
    }

    Task ImportPng() {
        // When OpenFile returns null, nothing is loaded and the dirty flag stays as it was.
        string path = OpenFile("PNG image|*.png", false);
        if (path != null) {
            draftPaint.Load(File.ReadAllBytes(path), true);
            draftDirty = true;
        }
        return Task.FromResult(0);
    }

    Task ExportPng() {
        // The status text changes only after the bytes have been written.
        string path = OpenFile("PNG image|*.png", true);
        if (path != null) {
            File.WriteAllBytes(path, draftPaint.Png());
            status.Text = "PNG exported";
        }
        return Task.FromResult(0);
    }

    static Choice ToCarChoice(Dictionary<string, object> x) { return new Choice(S(x, "id", ""), S(x, "name", "") + " · " + S(x, "model", ""), x); }

    static bool IsNotMod(Dictionary<string, object> x) { return !B(x, "mod"); }

    static string AsText(object x) { return Convert.ToString(x); }

    static string BrandOf(Dictionary<string, object> x) { return S(x, "brand", ""); }

    static bool IsNotEmpty(string x) { return x != ""; }

    static string SameBrand(string x) { return x; }

    static IEnumerable<object> TagsOf(Dictionary<string, object> x) { return Arr(x, "tags"); }

    static string AsTagText(object x) { return Convert.ToString(x); }

    static string SameTag(string x) { return x; }

    static void OnCardGridSizeChanged(object sender, SizeChangedEventArgs e) {
        UniformGrid grid = (UniformGrid)sender;
        // Width 539 gives one column, while 540 or more gives two.
        grid.Columns = grid.ActualWidth < 540d ? 1 : 2;
    }

    bool IsSelectedBackup(Dictionary<string, object> x) { return S(x, "id", "") == selectedBackup; }

    static void Ignore() { }

    /// <summary>
    /// Every record in a group is assumed to share the car, so the label comes from the first
    /// record.
    /// </summary>
    string HistoryCarOf(IGrouping<string, Dictionary<string, object>> x) { return HistoryCar(x.First()); }

    /// <summary>
    /// The group key becomes the value, while the label comes from the first record via HistoryCar.
    /// </summary>
    Choice ToHistoryCarChoice(IGrouping<string, Dictionary<string, object>> x) { return new Choice(x.Key, HistoryCar(x.First()), null); }

    static string TrackOf(Dictionary<string, object> x) { return S(x, "track", ""); }

    static string SameTrack(string x) { return x; }

    /// <summary>
    /// The track name serves as both the value and the displayed text.
    /// </summary>
    static Choice ToTrackChoice(string x) { return new Choice(x, x, null); }

    static string ModeOf(Dictionary<string, object> x) { return S(x, "mode", ""); }

    static string SameMode(string x) { return x; }

    /// <summary>
    /// As with tracks, the mode string is used as both the value and the label.
    /// </summary>
    static Choice ToModeChoice(string x) { return new Choice(x, x, null); }
}
