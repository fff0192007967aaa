/*
 * Builds the drive page for the selected car. Three tab buttons switch which of three stacked
 * panels is visible. The Session panel writes its options into pick. The Tuning panel has
 * suspension protection, a custom final drive slider and a per-gear speed table. The Assists panel
 * is filled lazily the first time its tab opens. The generation value captured at build time lets
 * the tab handler ignore a page that has since been rebuilt, and the remembered section is
 * reopened only after every panel is filled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Web.Script.Serialization;

public partial class Garage : Window {
  async void ShowDrive(object s, RoutedEventArgs e) {
    await Navigate("Drive");
  }

  Panel DrivePage() {
    // Captured so the tab handler and a late assists load can tell whether this page is still the
    // current one.
    int mine = generation;
    var car = SelectedCar();
    var p = Stack(); p.Margin = new Thickness(28, 24, 28, 28);
    var root = new Grid(); p.Children.Add(root);
    if (car == null) { root.Children.Add(Status("Select a car from the garage.", "Drive")); return p; }
    // Any value other than the three tab names falls back to Session, so the openers lookup at the
    // end always finds a key.
    if (driveSection != "Tuning" && driveSection != "Assists") { driveSection = "Session"; }

    var page = Stack(); root.Children.Add(page);
    var sections = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) }; page.Children.Add(sections);
    var session = Stack(); var tuning = Stack(); var assists = Stack();
    page.Children.Add(session); page.Children.Add(tuning); page.Children.Add(assists);
    // These flags are shared by all three tab closures. loaded stays false after a failure so a
    // retry can run, and loading blocks a second load while one is in flight.
    bool assistsLoaded = false, assistsLoading = false;
    var openers = new Dictionary<string, RoutedEventHandler>();
    foreach (var name in new[] { "Session", "Tuning", "Assists" }) {
      var section = name;
      var tab = new Button { Content = section, Width = 120, Margin = new Thickness(0, 0, 8, 0) };
      // Declared as null first so the delegate can refer to itself from the Retry button.
      RoutedEventHandler open = null;
      open = async delegate {
        if (mine != generation) return;
        driveSection = section;
        session.Visibility = section == "Session" ? Visibility.Visible : Visibility.Collapsed;
        tuning.Visibility = section == "Tuning" ? Visibility.Visible : Visibility.Collapsed;
        assists.Visibility = section == "Assists" ? Visibility.Visible : Visibility.Collapsed;
        // Only the Assists tab triggers a load, and only once it has neither loaded nor started
        // loading.
        if (section != "Assists" || assistsLoaded || assistsLoading) return;
        assistsLoading = true;
        // The returned bool decides whether the panel counts as loaded. A false result lets the
        // next opening try again.
        try { assistsLoaded = await AssistsPage(assists, mine); }
        catch (Exception x) {
          // An error from a stale page is dropped rather than drawn into panels no longer shown.
          if (mine == generation) {
            assists.Children.Clear();
            assists.Children.Add(Text(x.Message, 14, false));
            assists.Children.Add(Btn("Retry loading assists", delegate { open(null, null); return Task.FromResult(true); }, false));
            Error(x);
          }
        }
        finally { assistsLoading = false; }
      };
      tab.Click += open;
      openers[section] = open;
      sections.Children.Add(tab);
    }

    var cb = new CheckBox { Content = "Suspension protection", Margin = new Thickness(0, 0, 0, 12) };
    cb.Click += async delegate {
      // Click has already toggled the box, so a failed save flips it back to the state before the
      // click.
      try { await Act("suspension/save", D(new object[] { "model", S(car, "model", ""), "enabled", cb.IsChecked == true }), "Suspension protection updated", false); }
      catch (Exception x) { cb.IsChecked = !cb.IsChecked; Error(x); }
    };
    tuning.Children.Add(cb);

    // Read once while the page is built. Later changes to pick["practice"] do not affect the
    // duration field until the page is rebuilt.
    bool practice = pick.ContainsKey("practice") && Actual(pick["practice"], false);
    var extended = new CheckBox { Content = "No time limit", IsChecked = pick.ContainsKey("no_time_limit") && Actual(pick["no_time_limit"], false), Margin = new Thickness(0, 0, 0, 8) };
    session.Children.Add(extended);
    var durationField = Field(session, "Minutes");
    var minutes = NumberBox(pick["minutes"]); durationField.Children.Add(minutes);
    // Text that does not parse is ignored, so pick keeps the last valid minute count.
    minutes.TextChanged += delegate { int m; if (int.TryParse(minutes.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out m)) pick["minutes"] = m; };
    Action showDuration = delegate {
      // Minutes are shown only in practice without the no-time-limit option.
      durationField.Visibility = practice && extended.IsChecked != true ? Visibility.Visible : Visibility.Collapsed;
    };
    extended.Click += delegate { pick["no_time_limit"] = extended.IsChecked == true; showDuration(); };
    showDuration();

    double defaultRatio = N(car, "final_drive", 0);
    var customDrive = new CheckBox {
      Content = "Use custom final drive for this car",
      IsChecked = Actual(driveGearingDraft["enabled"], false),
      Margin = new Thickness(0, 4, 0, 12)
    };
    tuning.Children.Add(customDrive);
    customDrive.Checked += delegate { driveGearingDraft["enabled"] = customDrive.IsChecked == true; };
    customDrive.Unchecked += delegate { driveGearingDraft["enabled"] = customDrive.IsChecked == true; };
    var ratio = new Slider {
      Minimum = 0.5,
      Maximum = 15.0,
      Value = Math.Min(15.0, Math.Max(0.5, (double)driveGearingDraft["ratio"])),
      IsSnapToTickEnabled = true,
      TickFrequency = 0.001,
      Width = 300,
      Height = 30,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(0)
    };
    tuning.Children.Add(ratio);
    // The request sends the live checkbox and slider values at click time.
    var saveGearing = Btn("Save final drive for this car", async delegate {
      await Act("finaldrive/save", D(new object[] { "model", S(car, "model", ""), "enabled", customDrive.IsChecked == true, "ratio", ratio.Value }), "Final drive saved for this car’s next single-player launch", false);
    }, false);
    tuning.Children.Add(saveGearing);

    List<Dictionary<string, object>> speedRows = RowsFrom(car);
    var table = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(0, 12, 0, 0) };
    foreach (var col in new[] { new[] { "Gear", "gear" }, new[] { "Ratio", "ratio" }, new[] { "Default speed", "default_speed" }, new[] { "Selected speed", "selected_speed" } })
      table.Columns.Add(new DataGridTextColumn { Header = col[0], Binding = new Binding("[" + col[1] + "]") });
    tuning.Children.Add(table);
    // Speed per gear is speed_factor divided by the final drive. For example, factor 1200 gives
    // 300.0 at the default ratio 4.0 and 400.0 at a slider value of 3.0. A dash appears when the
    // factor, or for the default column the car's ratio, is not positive.
    Action updateSpeeds = delegate {
      table.ItemsSource = speedRows.Select(g => {
        double factor = N(g, "speed_factor", 0);
        return D(new object[] {
          "gear", S(g, "name", ""),
          "ratio", N(g, "ratio", 0).ToString("0.000", CultureInfo.InvariantCulture),
          "default_speed", factor > 0 && defaultRatio > 0 ? (factor / defaultRatio).ToString("0.0", CultureInfo.InvariantCulture) : "—",
          "selected_speed", factor > 0 ? (factor / ratio.Value).ToString("0.0", CultureInfo.InvariantCulture) : "—"
        });
      }).ToList();
    };
    ratio.ValueChanged += delegate { updateSpeeds(); };
    updateSpeeds();

    var pit = Field(session, "Single person in pits");
    var single = new CheckBox { IsChecked = Actual(pick["single_make"], false), VerticalAlignment = VerticalAlignment.Center };
    single.Checked += delegate { pick["single_make"] = single.IsChecked == true; };
    single.Unchecked += delegate { pick["single_make"] = single.IsChecked == true; };
    pit.Children.Add(single);

    // Runs last so the remembered section opens with all panels built. The handler ignores both
    // arguments, so nulls are passed.
    openers[driveSection](null, null);
    return p;
  }
}
