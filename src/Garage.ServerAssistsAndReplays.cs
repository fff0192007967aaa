/*
 * Builds three pages of the garage window: picking an online server, editing driving assists and
 * browsing replays. Assists and Replays fetch their data with Call and give up with false when
 * generation no longer matches the mine value the page was started with. OnlineServer receives its
 * data and makes the same check only after the address lookup returns. Choices go into shared
 * state that outlives the page: the pick dictionary for the server and driveAssistDraft for
 * assists. Actions go to named endpoints through Act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window {
  // The server to join: a browsed online lobby, an address typed in, or
  // one of the sessions hosted on this computer.
  public async Task OnlineServer(StackPanel parent,
                                 Dictionary<string, object> data, int mine) {
    parent.Children.Add(Text(S(pick, "server_name", "Choose an online server"),
                             18, true));
    // The address line appears only once a lobby with a server IP has been picked.
    if (S(pick, "server_ip", "") != "")
      parent.Children.Add(Text(LobbyAddress(pick), 12, false));
    Bar(parent).Children.Add(Btn(S(pick, "server_ip", "") == ""
        ? "Browse online servers" : "Change server",
      async delegate { await Navigate("Online lobbies"); },
      S(pick, "server_ip", "") == ""));
    PasswordBox pass = new PasswordBox();
    pass.Password = S(pick, "password", "");
    Field(parent, "Lobby password · if required", pass, 350);
    // Each change is written straight into pick, so the password survives rebuilding this page.
    pass.PasswordChanged += delegate { pick["password"] = pass.Password; };
    Expander direct = Section(parent, "Join by address");
    StackPanel directPanel = (StackPanel)direct.Content;
    // The port is appended only when it is above zero, so port 0 shows just the IP and port 9600
    // gives "IP:9600".
    TextBox target = Input("Server address", S(pick, "server_ip", "") +
      (N(pick, "server_tcp_port", 0) > 0
        ? ":" + N(pick, "server_tcp_port", 0) : ""), false);
    Field(directPanel, "Server address · IP:port", target, 440);
    Bar(directPanel).Children.Add(Btn("Use address", async delegate {
      Dictionary<string, object> found = await Call("drive/direct",
        D(new object[] { "target", target.Text }));
      // If the user has moved to another page while the lookup ran, the answer is dropped rather
      // than overwriting the newer selection.
      if (mine != generation) return;
      SelectLobby(D(new object[] {
        "id", "",
        "name", S(found, "name", target.Text),
        "server_ip", S(found, "ip", ""),
        "server_tcp_port", (int)N(found, "tcp", 0),
        "server_udp_port", (int)N(found, "udp", N(found, "tcp", 0)),
        "track", S(found, "track", ""),
        "layout", S(found, "layout", ""),
        "cars", Arr(found, "cars") }), S(pick, "car", ""));
      await Navigate("Drive");
      status.Text = "Selected " + S(found, "name", target.Text);
    }, false));
    await Task.FromResult(0);
    // The hosted-session section is added only when at least one local server row exists.
    List<Dictionary<string, object>> hosted = Rows(data, "local_servers");
    if (hosted.Count > 0) {
      Expander section = Section(parent, "Your hosted sessions");
      StackPanel panel = (StackPanel)section.Content;
      ComboBox local = Select("Your hosted session",
        hosted.Select(row => HostedChoice(row)), null);
      Field(panel, "Hosted session", local, 440);
      Bar(panel).Children.Add(Btn("Use hosted session", delegate {
        // Unlike the address path, this only marks pick for a local session and stays on the page
        // without navigating.
        pick["via"] = "local";
        pick["local_id"] = Selected(local).Value;
        status.Text = "Selected hosted session";
        return Task.FromResult(0);
      }, false));
    }
  }

  // The driver's assists: one choice per toggle the game reports, then
  // stability control and damage, saved together.
  public async Task<bool> Assists(StackPanel parent, int mine) {
    parent.Children.Clear();
    parent.Children.Add(Text("Loading driving assists…", 12, false));
    Dictionary<string, object> data = await Call("assists", null);
    // Returning false before the panel is cleared leaves the loading text in place on a page that
    // has been superseded.
    if (mine != generation) return false;
    parent.Children.Clear();
    parent.Children.Add(Text("Driving assists", 18, true));
    // This is the same dictionary object as driveAssistDraft, not a copy, so unsaved edits are
    // kept when the page is rebuilt.
    Dictionary<string, object> values = driveAssistDraft;
    WrapPanel bar = Bar(parent);
    foreach (Dictionary<string, object> toggle in Rows(data, "toggles")) {
      string key = S(toggle, "name", "");
      string value = S(toggle, "value", "");
      // Both the draft and the game's reported value are passed to choose the starting option.
      ComboBox choice = Select(S(toggle, "label", ""), new Choice[] {
        new Choice("off", "Off", null),
        new Choice("on", "On", null),
        new Choice("free", "Free / game-controlled", null) },
        Val(values, key, value));
      Field(bar, S(toggle, "label", ""), choice, 220);
      choice.SelectionChanged += delegate {
        values[key] = Selected(choice).Value;
      };
    }
    Slider stability = Slide(parent, "Stability control (%)",
      N(values, "stability_control", N(data, "stability_control", 0)),
      0, 100, 1, v => values["stability_control"] = (int)v);
    Slider damage = Slide(parent, "Damage (%)",
      N(values, "damage_pct", N(data, "damage_pct", 0)),
      0, 100, 1, v => values["damage_pct"] = (int)v);
    parent.Children.Add(Text("Save your assists before starting. Your car, " +
      "track and session choices stay in place.", 12, false));
    parent.Children.Add(Btn("Save assists", async delegate {
      // Reading the sliders again here makes the saved values match what is on screen even if a
      // slider's change callback never ran.
      values["stability_control"] = (int)stability.Value;
      values["damage_pct"] = (int)damage.Value;
      // A new dictionary is sent so that later edits to the draft cannot alter the payload of this
      // save.
      await Act("assists/save", new Dictionary<string, object>(values),
                "Assists saved", false);
    }, true));
    return true;
  }

  /// <summary>
  /// Lists replays in a searchable table, with buttons that act on the selected row by its id.
  /// </summary>
  public async Task<bool> Replays(StackPanel root, int mine) {
    Dictionary<string, object> data = await Call("replays", null);
    if (mine != generation) return false;
    List<Dictionary<string, object>> rows = Rows(data, "replays");
    root.Children.Clear();
    root.Children.Add(Text("Replays", 18, true));
    var tools = Bar(root);
    TextBox search = Input("Search by track, car, vehicle, player or option",
      "", false);
    tools.Children.Add(search);
    tools.Children.Add(Btn("Refresh", async delegate {
      // Refresh rebuilds the current page, which fetches the replay list again.
      await Navigate(current);
    }, false));
    tools.Children.Add(Btn("Open replays folder", async delegate {
      await Act("replays/reveal", null, "Replay folder opened", false);
    }, false));
    DataGrid table = Table(new Column[] {
      new Column { Title = "Recorded", Path = "saved_text", Width = 150 },
      new Column { Title = "Track", Path = "track_name", Width = 220 },
      new Column { Title = "Driving or watching", Path = "driving_name", Width = 200 },
      new Column { Title = "Car", Path = "car_name", Width = 180 },
      new Column { Title = "Result", Path = "result", Width = 140 },
      new Column { Title = "Size", Path = "size_text", Width = 80 },
      new Column { Title = "Shareable", Path = "shareable", Width = 90 },
      new Column { Title = "Uploaded to a server", Path = "uploaded", Width = 120 } });
    search.TextChanged += delegate {
      // Each row is serialized to JSON and matched case-insensitively, so the search also hits
      // field names and fields that have no column. An empty search matches every row because
      // IndexOf returns 0 for an empty string.
      table.ItemsSource = rows.Where(x => json.Serialize(x).IndexOf(search.Text,
        StringComparison.OrdinalIgnoreCase) >= 0).ToList();
    };
    table.ItemsSource = rows;
    root.Children.Add(table);
    Func<Dictionary<string, object>> selected = delegate {
      // The row is read at click time, and throwSelect's result is used when nothing is selected.
      return table.SelectedItem as Dictionary<string, object> ?? throwSelect();
    };
    Func<Task> open = async delegate {
      await Act("replays/watch", D(new object[] {
        "id", S(selected(), "id", "") }), "Replay opened", false);
    };
    var bar = Bar(root);
    bar.Children.Add(Btn("Watch selected replay", open, true));
    bar.Children.Add(Btn("Select in Explorer", async delegate {
      await Act("replays/reveal", D(new object[] {
        "id", S(selected(), "id", "") }), "Replay selected in Explorer", false);
    }, false));
    bar.Children.Add(Btn("Keep a saved copy", async delegate {
      await Act("replays/keep", D(new object[] {
        "id", S(selected(), "id", "") }), "Saved copy kept", true);
    }, false));
    return true;
  }
}
