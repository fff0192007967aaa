/*
 * Turns a lobby query result into display-ready rows for a server browser, rebuilds the track
 * filter, sets the freshness text and redraws. The loading methods compare `mine` with the garage
 * generation and drop work for a superseded browser. A `loading` flag stops overlapping loads and
 * disables the refresh button meanwhile. Capture requests set a flag that later polls clear on a
 * terminal phase, and the nested join dialog narrows cars to those the lobby allows before handing
 * the choice to the garage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web.Script.Serialization;

public partial class Garage : Window {
  private sealed partial class ServerBrowser {
    public void ApplyLobbies(Dictionary<string,object> result)
    {
      contentChecking = B(result,"content_checking");
      contentChecked = B(result,"content_checked");
      // Installed ids compare case-insensitively, so "ABC" and "abc" count as one car.
      installedCars = new HashSet<string>(Arr(result,"client_car_ids").Select(x=>Convert.ToString(x)),StringComparer.OrdinalIgnoreCase);
      contentStatus.Text = contentChecking ? "Checking your game’s content in the background…" : contentChecked ? "Content checked against your game’s presets, track layouts and advertised packages." : "Content check unavailable: " + S(result,"content_error","Game files could not be read");
      var pool = Arr(result,"car_pool").Select(x=>Convert.ToString(x)).ToList();
      rows = Rows(result,"servers");
      foreach(var r in rows)
      {
        var ids = new List<string>();
        // Entries are either literal ids or integer indexes into car_pool, and bad or out-of-range
        // indexes are dropped: with pool ["a","b"], cars [1,"c",5] become ["b","c"].
        foreach(var raw in Arr(r,"cars")){
          if(raw is string) ids.Add((string)raw);
          else { int n; if(int.TryParse(Convert.ToString(raw), out n) && n >= 0 && n < pool.Count) ids.Add(pool[n]); }
        }
        // Empty ids are removed, and duplicates are removed case-sensitively, unlike the installed
        // set.
        r["cars"] = ids.Where(x=>x != "").Distinct().ToArray();
        r["track_label"] = LobbyTrack(r);
        r["session_label"] = S(r,"session",S(r,"game_mode","Unknown"));
        // An unknown maximum shows as "?", so 5 players with max 0 gives "5 / ?".
        r["players_label"] = N(r,"players",0).ToString("0") + " / " + (N(r,"max_players",0)>0 ? N(r,"max_players",0).ToString("0") : "?");
        r["ping_label"] = N(r,"ping",0)>0 ? N(r,"ping",0).ToString("0")+" ms" : "—";
        r["access_label"] = B(r,"locked") ? "Password" : "Open";
        // Ping bands: unknown, up to 60, up to 150, above. Occupancy is capped at 100 and is 0 when
        // the max is unknown.
        double ping = N(r,"ping",0);
        r["_pingBrush"] = garage.Brush(ping<=0 ? "#454F5C" : ping<=60 ? "#28633E" : ping<=150 ? "#79601D" : "#963F36");
        r["_garageBadge"] = B(r,"evo_garage") ? Visibility.Visible : Visibility.Collapsed;
        // With 12 players and max 8, 100*12/8 = 150 is capped to 100.
        r["_occupancy"] = N(r,"max_players",0)>0 ? Math.Min(100,100*N(r,"players",0)/N(r,"max_players",0)) : 0;
        var content = Obj(Val(r,"content",null));
        r["content_label"] = S(content,"label","Unknown");
        r["sub_label"] = S(r,"access_label","") + " · " + S(r,"session_label","") + " · " + S(r,"content_label","");
        // Cars missing from carById fall back to their raw id.
        string carLabels = string.Join(" ", ids.Select(id=>carById.ContainsKey(id)?S(carById[id],"label",""):id).ToArray());
        // Underscores become spaces so words inside ids match, and the raw ids are appended again
        // afterwards so underscored forms still match.
        r["search_text"] = (string.Join(" ", new[] {
          S(r,"name",""),S(r,"track_label",""),S(r,"session_label",""),LobbyAddress(r),carLabels,
          string.Join(" ", ids.ToArray()),string.Join(" ", Rows(content,"missing").Select(x=>S(x,"name","")).ToArray())
        }).Replace('_',' ') + " " + string.Join(" ", ids.ToArray()));
      }
      // The flag covers both the clear and the reselect, since each can change the combo box
      // selection.
      updatingFilters = true;
      string keep = garage.lobbyTrackFilter;
      track.Items.Clear(); track.Items.Add(new Choice("","Any track",null));
      foreach(var v in rows.Select(x=>S(x,"track_label","")).Distinct().OrderBy(x=>x,StringComparer.OrdinalIgnoreCase))
        track.Items.Add(new Choice(v,v,null));
      // A saved track no longer listed is kept as an "unavailable" choice rather than reset. With
      // "" matching "Any track", this ensures First below always finds an item.
      if(keep != "" && !track.Items.Cast<Choice>().Any(x=>Convert.ToString(x.Value) == keep)) track.Items.Add(new Choice(keep,keep + " · unavailable",null));
      track.SelectedItem = track.Items.Cast<Choice>().First(x=>Convert.ToString(x.Value) == keep);
      updatingFilters = false;
      var meta = Obj(Val(result,"servers_meta",null));
      string saved = "";
      // captured_at is Unix seconds, shown as a short local date and time in the current culture.
      if(N(meta,"captured_at",0) > 0) saved = DateTimeOffset.FromUnixTimeSeconds((long)N(meta,"captured_at",0)).LocalDateTime.ToString("g",CultureInfo.CurrentCulture);
      freshness.Text = (!B(meta,"official_available") ? "Official lobby list unavailable. " : B(meta,"cached") ? "Official lobby snapshot" + (saved == "" ? "" : " · " + saved) + ". " : "Official lobby list updates through EVO. ") + "Directory listings refresh in the background. Saved player counts and pings may be out of date.";
      // With no rows at all, this message replaces whatever was built above.
      if(rows.Count == 0) freshness.Text = "No saved official list or directory listings are available. Capture the EVO list below, or join by address from Drive.";
      draw();
    }

    public async Task LoadLobbies(bool cached, bool recheck)
    {
      // Returns at once if a load is running or this browser is stale.
      if(loading || mine != garage.generation) return;
      loading = true; if(refresh != null) refresh.IsEnabled = false;
      // cached selects the lobby-content endpoint and recheck is sent as refresh_content. The
      // generation is checked again after the await so a stale result is neither stored nor
      // applied. The finally re-enables refresh even when the call throws.
      try { var result = await garage.Call(cached?"drive/lobby-content":"drive/servers", D("refresh_content",recheck)); if(mine != garage.generation) return; garage.lobbyData = result; apply(result); }
      finally { loading = false; if(refresh != null) refresh.IsEnabled = true; }
    }

    public async Task RecheckContent() { await load(false,true); }

    public async Task CaptureList()
    {
      await garage.Act("drive/capture", null, "Capturing EVO’s server list…", false);
      // The flag is set only after Act returns, so polling starts once the capture request has
      // gone out.
      capturing = true;
    }

    public async Task PollCapture()
    {
      if(capturing)
      {
        var result = await garage.Call("drive/status", null); if(mine != garage.generation) return;
        progress.Text = S(result,"hint","") + " " + S(result,"fault","");
        // Any of these phases ends the capture, and the list is reloaded from the server so a
        // finished capture shows up. While another load runs, the capture stays open and the next
        // poll reloads.
        if(!loading && new[]{"idle","launched","failed","cancelled"}.Contains(S(result,"phase",""))) {
          capturing = false; await load(false,false);
        }
      }
    }

    public async Task PollContent()
    {
      // While the content check is still running, each poll reloads through the cached endpoint.
      if(contentChecking) await load(true,false);
    }

    public async Task Reload()
    {
      await load(false,false);
    }

    public void FocusSearch()
    {
      if(mine == garage.generation) search.Focus();
    }

    private static string AsText(object x) { return Convert.ToString(x); }

    private static Dictionary<string,object> CopyRow(Dictionary<string,object> x) { return new Dictionary<string,object>(x); }

    private async Task OpenMods() { await garage.Navigate("Mods"); }

    internal sealed class JoinDialog {
      public ServerBrowser owner;
      public Dictionary<string,object> row;
      public ComboBox joinCar;

      public string CarName(string id) { return owner.carById.ContainsKey(id) ? S(owner.carById[id],"label","") : id; }

      /// <summary>
      /// Before content is checked, install status is ignored and only the lobby rule and a
      /// non-empty id and model decide.
      /// </summary>
      public bool IsAllowed(Dictionary<string,object> x) { return S(x,"id","") != "" && S(x,"model","") != "" && LobbyAllows(row,x) && (!owner.contentChecked || owner.installedCars.Contains(S(x,"id",""))); }

      public bool IsPreferred(Dictionary<string,object> x) { return S(x,"id","")==owner.chosenCar; }

      /// <summary>
      /// Storing the choice on the owner lets IsPreferred pick the same car in a later dialog.
      /// </summary>
      public void OnCarChanged(object s, SelectionChangedEventArgs e) { owner.chosenCar = Convert.ToString(Selected(joinCar).Value); }

      public async Task Join()
      {
        var car = Selected(joinCar);
        // An empty value is the placeholder choice, so joining is refused with a message.
        if(Convert.ToString(car.Value) == "") throw new InvalidOperationException("Choose an installed car allowed by this lobby.");
        // The lobby and car are selected before navigating, so the Drive page opens with them set.
        // The status text is written last so it follows the navigation.
        owner.garage.SelectLobby(row, Convert.ToString(car.Value)); Keyboard.ClearFocus(); await owner.garage.Navigate("Drive"); owner.garage.status.Text = "Selected " + S(row,"name","") + ". Enter a password if required, then Join session.";
      }
    }
  }
}
