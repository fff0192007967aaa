/*
 * Helpers that turn dictionary records into Choice items for lists, pull keys out of records for
 * grouping and filtering, test field names and file extensions, and run the draft paint tools. The
 * converters build display labels by joining several keys. The selection tests compare a record's
 * id with the selected id held in fields such as challengeId, selectedBackup and
 * selectedSettingsPreset. The paint helpers change draftPaint, mostly set draftDirty, and return
 * an already completed task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using System.Web.Script.Serialization;

public partial class Garage : Window {
static Choice Choice(Dictionary<string,object> x) { return new Choice(S(x,"id",""),S(x,"name",""),x); }
/// <summary>
/// The label joins three keys, for example car "GT3", track "Monza" and name "Quali" give "GT3 /
/// Monza / Quali".
/// </summary>
static Choice CarTrackChoice(Dictionary<string,object> x) { return new Choice(S(x,"id",""),S(x,"car","")+" / "+S(x,"track","")+" / "+S(x,"name",""),x); }
/// <summary>
/// Only the last extension is checked, case-insensitively, so "run.tar.gz" yields ".gz" and counts
/// as an archive, while a name with no extension passes.
/// </summary>
static bool IsNotArchive(string x) { return !new[]{".zip",".tar",".tgz",".gz"}.Contains(Path.GetExtension(x).ToLowerInvariant()); }
static string[] SinglePath(string x) { return new[]{x}; }
/// <summary>
/// The field must be enumerable, or the cast throws.
/// </summary>
static List<object> FieldParts(object field) { return ((IEnumerable)field).Cast<object>().ToList(); }
/// <summary>
/// Each of these name tests reads f[0], so the list must hold at least one element.
/// </summary>
static bool IsResponseSeconds(List<object> f) { return Convert.ToString(f[0])=="ResponseSeconds"; }
static bool IsTransitionSeconds(List<object> f) { return Convert.ToString(f[0])=="TransitionSeconds"; }
static bool IsDirectionSeconds(List<object> f) { return Convert.ToString(f[0])=="DirectionSeconds"; }
static bool IsVelocityLag(List<object> f) { return Convert.ToString(f[0])=="VelocityLag"; }
/// <summary>
/// Non-builtin profiles get a suffix: "Mine" becomes "Mine (custom)", while a builtin "Default"
/// stays "Default".
/// </summary>
static Choice ProfileChoice(Dictionary<string,object> x) { return new Choice(S(x,"name",""),S(x,"name","")+(B(x,"builtin")?"":" (custom)"),x); }
static bool IsDecodable(Dictionary<string,object> x) { return B(x,"decodable"); }
/// <summary>
/// When there is no "label" key, the "file" value is used as the label too. The third argument is
/// null here, unlike most converters.
/// </summary>
static Choice FileChoice(Dictionary<string,object> x) { return new Choice(S(x,"file",""),S(x,"label",S(x,"file","")),null); }
static Choice OptionChoice(Dictionary<string,object> x) { return new Choice(S(x,"id",""),S(x,"label",""),x); }
/// <summary>
/// The value comes from Val rather than S, so it is not turned into a string here.
/// </summary>
static Choice IndexChoice(Dictionary<string,object> x) { return new Choice(Val(x,"index",null),S(x,"label",""),x); }
bool InChallengeCategory(Dictionary<string,object> x) { return S(x,"category","")==challengeCategory; }
/// <summary>
/// This builds a two-line label: the title, then for example "Car · Spa / GP · 12 drivers", with
/// "0" drivers when "entrants" is missing.
/// </summary>
static Choice ChallengeChoice(Dictionary<string,object> x) { return new Choice(S(x,"id",""),S(x,"title","")+"\n"+S(x,"car_label","")+" · "+S(x,"track","")+" / "+S(x,"layout","")+" · "+S(x,"entrants","0")+" drivers",x); }
/// <summary>
/// The value is converted to text before it is compared with challengeId.
/// </summary>
bool IsCurrentChallenge(Choice x) { return Convert.ToString(x.Value)==challengeId; }
bool MatchesChallenge(Choice x) { return Convert.ToString(x.Value)==challengeId; }
static Choice CatalogChoice(Dictionary<string,object> x) { return new Choice(S(x,"id",""),S(x,"name",""),x); }
static Choice LabelChoice(Dictionary<string,object> x) { return new Choice(S(x,"id",""),S(x,"label",""),x); }
Task brushTool() { draftPaint.Eraser=false; status.Text="Brush selected"; return Task.FromResult(0); }
Task eraserTool() { draftPaint.Eraser=true; status.Text="Eraser selected"; return Task.FromResult(0); }
/// <summary>
/// Undo and both fills mark the draft as changed.
/// </summary>
Task undoPaint() { draftPaint.Undo(); draftDirty=true; return Task.FromResult(0); }
Task fillDraft() { draftPaint.Fill(false); draftDirty=true; return Task.FromResult(0); }
Task fillDraftWhole() { draftPaint.Fill(true); draftDirty=true; return Task.FromResult(0); }
/// <summary>
/// A null path skips the load and leaves draftDirty unchanged.
/// </summary>
Task importPng() { string p=OpenFile("PNG image|*.png",false); if (p!=null) { draftPaint.Load(File.ReadAllBytes(p),true); draftDirty=true; } return Task.FromResult(0); }
/// <summary>
/// A file is written, and the status updated, only when a path comes back.
/// </summary>
Task exportPng() { string p=OpenFile("PNG image|*.png",true); if (p!=null) { File.WriteAllBytes(p,draftPaint.Png()); status.Text="PNG exported"; } return Task.FromResult(0); }
static Choice ModelChoice(Dictionary<string,object> x) { return new Choice(S(x,"id",""),S(x,"name","")+" · "+S(x,"model",""),x); }
static string ToText(object x) { return Convert.ToString(x); }
static string BrandOf(Dictionary<string,object> x) { return S(x,"brand",""); }
/// <summary>
/// Only the exact empty string is rejected, so whitespace passes.
/// </summary>
static bool IsNotEmpty(string x) { return x!=""; }
static string SameBrand(string x) { return x; }
static IEnumerable<object> TagsOf(Dictionary<string,object> x) { return Arr(x,"tags"); }
static string TagText(object x) { return Convert.ToString(x); }
static string SameTag(string x) { return x; }
bool IsSelectedBackup(Dictionary<string,object> x) { return S(x,"id","")==selectedBackup; }
/// <summary>
/// Calling First here does not fail, because every group made by GroupBy holds at least one record.
/// </summary>
string HistoryCarOf(IGrouping<string,Dictionary<string,object>> x) { return HistoryCar(x.First()); }
Choice HistoryCarChoice(IGrouping<string,Dictionary<string,object>> x) { return new Choice(x.Key,HistoryCar(x.First()),null); }
static string TrackOf(Dictionary<string,object> x) { return S(x,"track",""); }
static string SameTrack(string x) { return x; }
static Choice TrackChoice(string x) { return new Choice(x,x,null); }
static string ModeOf(Dictionary<string,object> x) { return S(x,"mode",""); }
static string SameMode(string x) { return x; }
static Choice ModeChoice(string x) { return new Choice(x,x,null); }
static string IdOf(Dictionary<string,object> x) { return S(x,"id",""); }
static string GroupKey(IGrouping<string,Dictionary<string,object>> x) { return x.Key; }
static Dictionary<string,object> FirstOfGroup(IGrouping<string,Dictionary<string,object>> x) { return x.First(); }
static string LabelOf(Dictionary<string,object> x) { return S(x,"label",""); }
static Choice EntryChoice(Dictionary<string,object> x) { return new Choice(S(x,"id",""),S(x,"label",""),x); }
bool IsSelectedSettingsPreset(Dictionary<string,object> r) { return S(r,"id","")==selectedSettingsPreset; }
}
