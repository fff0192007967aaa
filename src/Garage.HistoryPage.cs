/*
 * Builds and keeps live the driving history page. HistoryPage fetches the "history" response once,
 * then builds the summary bar, recording notice, filter controls, tabs, list area and detail
 * section, all held on one HistoryView. Once everything is wired, it switches redraw from a no-op
 * to the real draw, and PollHistory then re-fetches on a timer. Each fetch is dropped when the
 * owner's generation has moved on, and it redraws only when the items, status or unmatched text
 * changed. SessionFilter decides row by row which sessions pass the current filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class Garage:Window{
    private sealed partial class HistoryView{
        /// <summary>
        /// mine is the owner generation the page was built for, checked after every awaited call;
        /// last is the change key compared by PollHistory.
        /// </summary>
        public int mine;public Garage owner;public Dictionary<string,object> response;public WrapPanel summary;public StackPanel recorder,area,detail;public TextBlock recorderState,warning,count;public TextBox search;public string periodChoice,last;public Action redraw,draw;public Action<Dictionary<string,object>> show;
        public ComboBox period,car,track,mode,source,online;public List<Dictionary<string,object>> items,visible;public Button export,journal,personal;public bool bests;
        // The notice is the whole "Recording status" block; dismissing hides it for this visit.
        public Task DismissNotice(){((UIElement)recorder.Parent).Visibility=Visibility.Collapsed;return Task.FromResult(0);}
        /// <summary>
        /// redraw stays Ignore until HistoryPage ends, so a period change during setup draws
        /// nothing.
        /// </summary>
        public void PeriodChanged(object s,SelectionChangedEventArgs e){periodChoice=Selected(period).Label;redraw();}
        /// <summary>
        /// In each filter, an empty Value or the "All …" label means no constraint; anything else
        /// requires an exact match.
        /// </summary>
        internal sealed class SessionFilter{
            public HistoryView view;public DateTime cutoff;public DataGrid table;
            public bool Matches(Dictionary<string,object> x){
                // The search test uses IndexOf, so an empty search box returns 0 and passes every
                // row. The connection filter maps "Online" to online=true and "Single player" to
                // online=false.
                return view.owner.HistoryDate(x)>=cutoff
                    &&(Convert.ToString(Selected(view.car).Value)==""||view.owner.HistoryCarId(x)==Convert.ToString(Selected(view.car).Value))
                    &&(Convert.ToString(Selected(view.track).Value)==""||S(x,"track","")==Convert.ToString(Selected(view.track).Value))
                    &&(Convert.ToString(Selected(view.mode).Value)==""||S(x,"mode","")==Convert.ToString(Selected(view.mode).Value))
                    &&(Selected(view.source).Label=="All records"||S(x,"source","")==Selected(view.source).Label)
                    &&(Selected(view.online).Label=="All driving"||B(x,"online")==(Selected(view.online).Label=="Online"))
                    &&(view.owner.HistoryCar(x)+" "+S(x,"car","")+" "+S(x,"track","")+" "+S(x,"layout","")+" "+S(x,"mode","")+" "+S(x,"driver","")).IndexOf(view.search.Text,StringComparison.OrdinalIgnoreCase)>=0;
            }
            public void TableSelected(object s,SelectionChangedEventArgs e){view.show(table.SelectedItem as Dictionary<string,object>);}
            /// <summary>
            /// Clicking the row that is already selected raises no SelectionChanged, so the click
            /// handler re-shows it too.
            /// </summary>
            public void TableClicked(object s,MouseButtonEventArgs e){view.show(table.SelectedItem as Dictionary<string,object>);}
        }
        public async Task ExportVisible(){
            // A null path means no file was chosen, so nothing is sent.
            string path=owner.OpenFile("Session history CSV|*.csv",true);if(path==null)return;
            // Only the ids of the rows currently in visible are exported, so the CSV follows the
            // active filters.
            Dictionary<string,object> result=await owner.Call("history/export",D("path",path,"ids",visible.Select(x=>(object)S(x,"id","")).ToArray()));
            owner.status.Text=S(result,"count","")+" sessions exported";
        }
        public async Task PollHistory(){
            // After this await, the user may have left the page; the generation check discards
            // stale results.
            Dictionary<string,object> fresh=await owner.Call("history",null);
            if(mine!=owner.generation)return;
            // The key is built the same way as in HistoryPage; if none of the three parts changed,
            // the redraw is skipped.
            string key=owner.json.Serialize(Val(fresh,"items",null))+S(fresh,"status","")+S(fresh,"unmatched","");
            if(key==last)return;
            last=key;response=fresh;items=Rows(fresh,"items");draw();
        }
    }
    async Task HistoryPage(int mine){
        HistoryView v=new HistoryView();v.mine=mine;v.owner=this;
        v.response=await Call("history",null);
        // When the generation changed while awaiting, another page owns the window, so nothing is
        // built.
        if(v.mine!=generation)return;
        PageTitle("Your activity","Driving time, completed laps and personal bests. All in one place.");
        v.summary=Bar(page);
        Expander recording=Section(page,"Recording status");v.recorder=(StackPanel)recording.Content;
        v.recorderState=LibraryText(v.recorder,S(v.response,"status",""),15,true);v.recorderState.Foreground=Brush("Accent");
        StackPanel how=(StackPanel)Section(v.recorder,"How recording works").Content;
        LibraryText(how,"Keep Garage open to record driving time. Existing EVO results import automatically, including sessions driven with Garage closed. Replays and other drivers’ cars are excluded.",12,false);
        Button dismiss=Btn("Dismiss recording notice",v.DismissNotice,false);dismiss.HorizontalAlignment=HorizontalAlignment.Left;v.recorder.Children.Add(dismiss);
        v.warning=LibraryText(v.recorder,"",12,false);
        StackPanel filter=Card(page,null);WrapPanel row=Bar(filter);
        v.search=Input("Search session history","",false);Field(row,"Search car, track, session or driver",v.search,290);
        // Ignore keeps any filter event from drawing into a half-built page until v.draw is
        // assigned.
        v.periodChoice="All time";v.redraw=Ignore;
        v.period=Strings("Period",new object[]{"All time","Last 7 days","Last 30 days","This year"},v.periodChoice);Field(row,"Period",v.period,170);
        v.period.SelectionChanged+=v.PeriodChanged;
        Expander more=Section(filter,"More filters");more.Style=(Style)Resources["CompactExpander"];
        WrapPanel lists=Bar((StackPanel)more.Content);
        // The recording section is created on the page first, then moved inside "More filters".
        page.Children.Remove(recording);((StackPanel)more.Content).Children.Add(recording);
        v.items=Rows(v.response,"items");
        // Grouping by car id lists each car once. The leading empty-valued "All cars" choice is
        // the no-filter case in SessionFilter.
        v.car=Select("History car",new[]{new Choice("","All cars",null)}.Concat(v.items.GroupBy(HistoryCarId).OrderBy(HistoryCarOf).Select(ToHistoryCarChoice)),null);Field(lists,"Car",v.car,225);
        v.track=Select("History track",new[]{new Choice("","All tracks",null)}.Concat(v.items.Select(TrackOf).Distinct().OrderBy(SameTrack).Select(ToTrackChoice)),null);Field(lists,"Track",v.track,225);
        v.mode=Select("History session",new[]{new Choice("","All sessions",null)}.Concat(v.items.Select(ModeOf).Distinct().OrderBy(SameMode).Select(ToModeChoice)),null);Field(lists,"Session",v.mode,180);
        v.source=Strings("History source",new object[]{"All records","Live telemetry","EVO results"},null);Field(lists,"Source",v.source,165);
        v.online=Strings("History connection",new object[]{"All driving","Single player","Online"},null);Field(lists,"Connection",v.online,165);
        WrapPanel actions=Bar((StackPanel)more.Content);
        // Refresh only asks for new results. The page updates when a later poll sees a changed
        // key.
        actions.Children.Add(Btn("Refresh results",async()=>{await Call("history",D("refresh",true));status.Text="Result refresh requested. The journal updates automatically.";},false));
        // visible starts empty so an export before the first draw sends no ids.
        v.visible=new List<Dictionary<string,object>>();
        v.export=Btn("Export filtered sessions to CSV",v.ExportVisible,false);actions.Children.Add(v.export);
        actions.Children.Add(Btn("Clear filters",v.ClearFilters,false));
        v.count=LibraryText(filter,"",12,false);
        WrapPanel tabs=Bar(page);v.bests=false;
        v.journal=Btn("Sessions",v.ShowJournal,true);v.personal=Btn("Personal bests",v.ShowBests,false);
        tabs.Children.Add(v.journal);tabs.Children.Add(v.personal);
        v.area=new StackPanel();ScrollViewer pane=Pane(v.area);page.Children.Add(pane);FitWorkspace(pane,58);
        v.detail=(StackPanel)Section(page,"Selected session details").Content;
        v.show=v.ShowDetail;v.draw=v.Draw;
        v.journal.Click+=v.RedrawOnClick;v.personal.Click+=v.RedrawOnClick;v.search.TextChanged+=v.RedrawOnSearchChanged;
        foreach(ComboBox box in new[]{v.car,v.track,v.mode,v.source,v.online})box.SelectionChanged+=v.RedrawOnFilterChanged;
        // Must be built exactly like the key in PollHistory, and before the draw writes its label
        // fields into the items, or the first poll redraws unchanged data.
        v.last=json.Serialize(Val(v.response,"items",null))+S(v.response,"status","")+S(v.response,"unmatched","");
        // From here on, every filter, search and tab event performs a real draw.
        v.redraw=v.draw;v.draw();
        // The poll interval is 5, in the units Poll uses.
        Poll(v.PollHistory,5);
    }
}
