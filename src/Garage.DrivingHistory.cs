/*
 * Builds the driving history page from a single "history" response. The `draw` delegate filters
 * the rows and refreshes the summary facts, then rebuilds the table as either the lap journal or
 * one personal best per car and layout. `show` fills the detail card for the selected row and
 * stores its id in `historySelection`, so the next redraw reselects it. Filter state lives in
 * captured locals (`periodChoice`, `bests`) and the combo selections. The last line wires every
 * control to `draw` and runs it once, so no handler fires before `redraw` is assigned.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static EVO.GarageShared;

public partial class Garage {
    async Task History() {
        int mine = generation;
        var response = await Call("history");
        if (mine != generation) return;
        PageTitle("Driving history", null);
        LibraryText(page, "Review the cars and circuits you've driven, completed laps and the time observed during each Garage session.");
        // `periodChoice` is a local copy seeded from `historyPeriod`. The period handler updates
        // it and `draw` reads it to compute the date cutoff.
        var items = Rows(response, "items"); string periodChoice = historyPeriod;
        WrapPanel summary = new WrapPanel(); page.Children.Add(summary);
        StackPanel recorder = new StackPanel(); page.Children.Add(recorder); var recorderState = LibraryText(recorder, Arr(response, "sessions").Count + " known EVO save folders", 12); WrapPanel recorderActions = Bar(recorder); recorderActions.Children.Add(Btn("Check for new results", Backfill)); recorderActions.Children.Add(Btn("Hide", delegate { recorder.Visibility = Visibility.Collapsed; return Task.FromResult(0); }));
        var warning = LibraryText(page, "", 13); warning.Foreground = Brush("Accent");
        var search = Input("Search cars, tracks, drivers or mode", "");
        Action redraw = null;
        var period = Picker(delegate { MonthButton(); return new[] { "All recorded sessions", "Last 7 days", "Last 30 days", "This year" }; }, periodChoice);
        // Each filter combo lists the distinct sorted values of one column after an "All …" entry.
        // Index 0 (or -1) therefore means no filter in `draw`.
        var car = Combo(items.Select(item => C(item, "car_label")).Distinct().OrderBy(x => x), "All cars");
        var track = Combo(items.Select(item => C(item, "track_label")).Distinct().OrderBy(x => x), "All tracks");
        // Empty modes are dropped so the combo offers no blank entry.
        var mode = Combo(items.Select(item => C(item, "mode")).Where(x=>x!="").Distinct().OrderBy(x => x), "All modes");
        var source = Combo(items.Select(item => C(item, "source")).Distinct().OrderBy(x=>MetricsSourceSort(x)), "All information");
        var online = Combo(new[] { "Online and single player", "Online only", "Single player only" }, "");
        List<Dictionary<string, object>> visible = null;
        WrapPanel primaryControls = Bar(page); primaryControls.Children.Add(period); primaryControls.Children.Add(car); primaryControls.Children.Add(track); primaryControls.Children.Add(mode);
        WrapPanel secondaryControls = Bar(page); secondaryControls.Children.Add(source); secondaryControls.Children.Add(online);
        bool bests = false;
        var journal = Btn("All individual laps", delegate { bests = false; return Task.FromResult(0); }); var personal = Btn("Personal bests", delegate { bests = true; return Task.FromResult(0); });
        // The export button is created disabled; `draw` enables it once at least one session is
        // visible. "Clear filters" resets each control in turn, and every reset raises its own
        // change event and redraw.
        WrapPanel viewControls = Bar(page); viewControls.Children.Add(Btn("Clear filters", delegate { search.Text = ""; car.SelectedIndex = track.SelectedIndex = mode.SelectedIndex = source.SelectedIndex = online.SelectedIndex = 0; period.SelectedIndex = 0; return Task.FromResult(0); })); viewControls.Children.Add(journal); viewControls.Children.Add(personal); viewControls.Children.Add(new Button{Style=(Style)Resources["Ghost"],Content="Export shown sessions",IsEnabled=false});
        MetricsControls(periodChoice, primaryControls, secondaryControls, viewControls); page.Children.Add(search);
        // The export button is fetched by position, so it must still be the fourth child of
        // `viewControls` after `MetricsControls` runs.
        var export = (Button)viewControls.Children[3]; export.Click += HistoryExport;
        var count = LibraryText(null, "", 12); page.Children.Add(new Border{ Padding=new Thickness(0,3,0,13), Child=count});
        var area = new StackPanel(); var detail = new StackPanel(); page.Children.Add(Split(area,detail,measuredVisualizationMode=="maximum"?520:640));
        Action<Dictionary<string,object>> show = null; Action draw = null; string last = null;
        draw = delegate {
            // Cutoff examples: "Last 7 days" keeps rows from now minus 7 days, "This year" keeps
            // rows from 1 January 00:00, and any other choice uses `MinValue`, which every date
            // passes.
            DateTime cutoff = periodChoice=="Last 7 days"?DateTime.Now.AddDays(-7):periodChoice=="Last 30 days"?DateTime.Now.AddDays(-30):periodChoice=="This year"?new DateTime(DateTime.Now.Year,1,1):DateTime.MinValue;
            // For the online filter, index 0 ("Online and single player") is skipped by the `< 1`
            // test. "Online only" contains "Online" and keeps `online == "1"`; "Single player
            // only" keeps `"0"`.
            visible = items.Where(x => HistoryDate(x)>=cutoff&&Match(x.Get("when","")+" "+HistoryCar(x)+" "+S(x,"car")+" "+S(x,"track")+" "+S(x,"layout")+" "+S(x,"mode")+" "+S(x,"driver"),search.Text)&&(car.SelectedIndex<1||Obj(car.SelectedItem)==C(x,"car_label"))&&(track.SelectedIndex<1||Obj(track.SelectedItem)==C(x,"track_label"))&&(mode.SelectedIndex<1||Obj(mode.SelectedItem)==C(x,"mode"))&&(source.SelectedIndex<1||Obj(source.SelectedItem)==C(x,"source"))&&(online.SelectedIndex<1||(Obj(online.SelectedItem).Contains("Online")?C(x,"online")=="1":C(x,"online")=="0"))).ToList();
            // The personal-best fact counts distinct car and track pairs that have a positive
            // `best_ms`. The "\0" separator keeps joins such as "ab"+"c" and "a"+"bc" distinct.
            summary.Children.Clear(); foreach (string[] f in new[] {new[]{visible.Count.ToString(),"Sessions"},new[]{visible.Sum(x=>N(x,"laps")).ToString("0",CultureInfo.InvariantCulture),"Completed laps"},new[]{HistoryDuration(visible.Sum(x=>N(x,"driving_s"))),"Recorded driving"},new[]{visible.Select(x=>HistoryTrack(x)).Distinct().Count().ToString(),"Track layouts"},new[]{visible.Where(x=>N(x,"best_ms")>0).Select(x=>HistoryCarId(x)+"\0"+HistoryTrack(x)).Distinct().Count().ToString(),"Personal bests"}}) summary.Children.Add(Fact(f[0],f[1]));
            // Active view button gets the "Primary" style and the other gets the default style
            // keyed by `typeof(Button)`; `bests` decides which.
            count.Text=visible.Count+" sessions shown · "+visible.Count(x=>Val(x,"driving_s")==null)+" result-only records without driving duration"; warning.Text=N(response,"unmatched")>0?S(response,"unmatched")+" result files could not be matched to your driver profile and were skipped.":""; recorderState.Text=S(response,"status"); export.IsEnabled=visible.Count>0; journal.Style=(Style)Resources[bests?(object)typeof(Button):"Primary"]; personal.Style=(Style)Resources[bests?"Primary":(object)typeof(Button)];
            // Area and detail are cleared on every draw. The empty message distinguishes no data
            // at all from filters that exclude everything.
            area.Children.Clear(); detail.Children.Clear(); if (visible.Count==0) { LibraryText(area,items.Count==0?"No sessions recorded yet. Drive with Garage open, or wait for your existing EVO results to import.":"No sessions match these filters.",15); return; }
            List<Dictionary<string,object>> rows;
            if (bests) {
                // Keeps the fastest session per car, track and layout: two rows with `best_ms`
                // 92000 and 90500 for the same key leave only the 90500 one.
                rows=visible.Where(x=>N(x,"best_ms")>0).GroupBy(x=> HistoryCarId(x)+"\0"+S(x,"track")+"\0"+S(x,"layout")).Select(g=>g.OrderBy(x=>N(x,"best_ms")).First()).OrderBy(HistoryCar).ThenBy(x=>HistoryTrack(x)).ToList();
                if (rows.Count==0) { LibraryText(area,"No completed lap times in these sessions yet.",13); return; }
            } else rows=visible;
            foreach (var item in rows) {
                // Writes display labels into the shared item dictionaries so the table columns can
                // bind to them. A missing laps or driving value shows "—".
                item["car_label"]=HistoryCar(item); item["date_label"]=HistoryDate(item).ToString("yyyy-MM-dd HH:mm"); item["track_label"]=HistoryTrack(item); item["best_label"]=HistoryLap(item); item["driving_label"]=Val(item,"driving_s")==null?"—":HistoryDuration(N(item,"driving_s"));
                item["laps_label"]=Val(item,"laps")==null?"—":S(item,"laps");
            }
            var table=bests?Table(area,rows,new[]{"car_label","track_label","best_label","date_label","mode"}):Table(area,rows,new[]{"date_label","car_label","track_label","laps_label","driving_label","best_label","state"});
            string[] names=bests?new[]{"Car","Track / layout","Personal best","Date","Session"}:new[]{"Date","Car","Track / layout","Laps","Driving","Best lap","Status"};
            // Car and track columns get star weight 2, others 1, so those two take twice the share
            // of spare width.
            for(int i=0;i<names.Length;i++){table.Columns[i].Header=names[i];table.Columns[i].Width=new DataGridLength(names[i]=="Car"||names[i]=="Track / layout"?2:1,DataGridLengthUnitType.Star);}
            // Attached before `SelectedItem` is set, so the initial selection fills the detail. A
            // new table is built on every draw, each with its own handler.
            table.SelectionChanged += delegate { show((Dictionary<string,object>)table.SelectedItem); };
            // Rows is non-empty here because both empty cases returned earlier, so `First()`
            // cannot throw.
            table.SelectedItem=rows.FirstOrDefault(x=>S(x,"id")==historySelection)??rows.First();
            // `Math.Max` turns a -1 index from `IndexOf` into 0 before the detail view opens.
            table.MouseDoubleClick+=delegate{rowsInHistory=rows;historyIndex=Math.Max(0,rows.IndexOf((Dictionary<string,object>)table.SelectedItem));OpenHistoryDetail(detail.ActualWidth);};
        };
        // Storing `historySelection` lets the next draw reselect this session after a filter
        // change.
        show = delegate(Dictionary<string,object> row) { detail.Children.Clear(); if (row==null) return; historySelection=S(row,"id"); var body=Card(detail,HistoryCar(row)+" · "+HistoryTrack(row));
            LibraryText(body,HistoryDate(row).ToString("dddd, d MMMM yyyy · HH:mm")+" · "+S(row,"mode")+" · "+(B(row,"online")?"Online":"Single player"),13);
            LibraryText(body,"Driver: "+S(row,"driver","Unknown")+" · "+S(row,"state")+" · "+S(row,"source"),12);
            LibraryText(body,"Completed laps: "+(Val(row,"laps")==null?"Unknown":S(row,"laps"))+"   ·   Best lap: "+HistoryLap(row)+"   ·   Recorded driving: "+(Val(row,"driving_s")==null?"Unavailable":HistoryDuration(N(row,"driving_s"))),14,true);
            if (Val(row,"result_s")!=null) LibraryText(body,"EVO result time: "+HistoryDuration(N(row,"result_s"))+". Result time is separate from recorded driving time.",12);
            // Rows from the results-import source explain the missing duration. Other rows get the
            // mid-session note only if `attached_mid_session` is set.
            if (S(row,"source")=="EVO results") LibraryText(body,"Imported from your saved result. EVO does not store complete driving duration here; it is excluded from the recorded driving total.",12);
            else if (B(row,"attached_mid_session")) LibraryText(body,"Garage joined an existing session. Laps and best lap include the session so far; driving time includes only the period observed by Garage.",12);
            LibraryText(body,"Best laps are the times reported by EVO. Different weather, assists and mod configurations can affect comparisons.",12).Foreground=Brush("Dim");
            // File existence is checked at click time, so a deleted result file shows a status
            // message instead of opening Explorer.
            if (S(row,"result_file")!="") { LibraryText(body,"Saved result: "+S(row,"result_file"),12).Foreground=Brush("Dim"); Bar(body).Children.Add(Btn("Show result file", delegate{ if (File.Exists(S(row,"result_file"))) Process.Start("explorer.exe", "/select,\""+S(row,"result_file")+"\""); else status.Text="This source result is no longer on disk. The journal entry is retained."; return Task.FromResult(0); }));}
        };
        // `redraw` is assigned just before the first `draw()`, so the period handler, which calls
        // `redraw`, has a target before any event can fire.
        search.TextChanged += delegate { draw(); }; period.SelectionChanged += delegate { periodChoice=Selected(period).Label; redraw(); }; foreach(var c in new[]{car,track,mode,source,online}) c.SelectionChanged+=delegate{draw();}; journal.Click+=delegate{draw();}; personal.Click+=delegate{draw();}; redraw=draw; draw();
    }
    }
