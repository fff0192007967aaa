/*
 * Builds editable form controls from nested string-keyed dictionaries, writes edits straight back
 * into those dictionaries, and formats history, lobby, lap and size values for display. Lobby
 * selection, the picked-car and picked-track checks and the dirty check all work on the shared
 * pick dictionary. The dirty check compares the serialized pick with savedDrivePreferences.
 * Settings drafts are saved through one shared task, so overlapping flush requests wait on the
 * same save, and window teardown stops the draft timer, runs the registered cleanups and disposes
 * the bridge.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Animation;

public partial class Garage : Window
{
	/// <summary>
	/// Each entry gets a control chosen by its runtime type. A nested dictionary becomes a section
	/// rendered recursively into that section's panel. A bool becomes a checkbox, a non-string
	/// enumerable becomes read-only JSON, and anything else becomes a text box. Handlers write back
	/// under the same key and then call changed, if it was given.
	/// </summary>
	private void RenderFields(Panel parent, Dictionary<string, object> values, Action changed = null)
	{
		WrapPanel row = Bar(parent);
		foreach (string key in values.Keys.ToList())
		{
			// Each handler closure captures its own key.
			string k = key;
			object value = values[k];
			if (value is Dictionary<string, object>)
			{
				Expander section = Section(parent, k.Replace('_', ' '));
				RenderFields((StackPanel)section.Content, Obj(value), changed);
			}
			else if (value is bool)
			{
				CheckBox check = Check(k.Replace('_', ' '), (bool)value);
				row.Children.Add(check);
				check.Click += (s, e) =>
				{
					values[k] = check.IsChecked == true;
					if (changed != null)
					{
						changed();
					}
				};
			}
			else if (value is IEnumerable && !(value is string))
			{
				TextBox readOnly = Input(k, json.Serialize(value), false);
				readOnly.IsReadOnly = true;
				Field(row, k + " · read only", readOnly, 300);
			}
			else
			{
				TextBox t = Input(k, Convert.ToString(value, CultureInfo.InvariantCulture), false);
				Field(row, k.Replace('_', ' '), t, 280);
				// The numeric flag is fixed from the value's type at render time. Accepted edits
				// are stored as double, so an int 5 edited to "5.5" becomes 5.5.
				bool numeric = value is int || value is long || value is double || value is decimal;
				t.TextChanged += (s, e) =>
				{
					if (numeric)
					{
						double number;
						// Rejected text such as "abc" or "NaN" leaves the last valid number in
						// values, marks the border and skips changed.
						if (!double.TryParse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsNaN(number) || double.IsInfinity(number))
						{
							t.BorderBrush = Brush("Accent");
							status.Text = "Enter a valid number for " + k + "; the last valid value is kept.";
							return;
						}
						values[k] = number;
					}
					else
					{
						values[k] = t.Text;
					}
					t.BorderBrush = Brush("Line");
					if (changed != null)
					{
						changed();
					}
				};
				// On focus loss, a numeric box is reset to the stored number, so rejected text
				// reverts and "007" shows as "7".
				t.LostFocus += (s, e) =>
				{
					if (numeric)
					{
						t.Text = Convert.ToString(values[k], CultureInfo.InvariantCulture);
					}
				};
			}
		}
	}

	/// <summary>
	/// Bounds are inclusive. Parsing uses the current culture, and any failure throws with a range
	/// message instead of returning a default.
	/// </summary>
	private static int Integer(TextBox input, string label, int min, int max)
	{
		int value;
		if (!int.TryParse(input.Text, out value) || value < min || value > max)
		{
			throw new InvalidOperationException(label + " must be between " + min + " and " + max + ".");
		}
		return value;
	}

	private static string Lap(double ms)
	{
		// Milliseconds are truncated, and minutes are neither padded nor capped. For example,
		// 125432.9 gives 2 min, 125 % 60 = 05 s and 432 ms, which is "2:05.432".
		return (long)ms / 60000 + ":" + ((long)ms / 1000 % 60).ToString("00") + "." + ((long)ms % 1000).ToString("000");
	}

	private void MarkPaintDirty(object sender, MouseButtonEventArgs e)
	{
		draftDirty = true;
	}

	private TextBlock LibraryText(Panel parent, string value, double size = 13, bool bold = false)
	{
		TextBlock text = Text(value, size, bold);
		text.TextWrapping = TextWrapping.Wrap;
		parent.Children.Add(text);
		return text;
	}

	private string Notes(Dictionary<string, object> result)
	{
		List<object> notes = Arr(result, "notes");
		if (notes.Count != 0)
		{
			return " · " + string.Join(" · ", notes.Select(x => Convert.ToString(x)));
		}
		return "";
	}

	/// <summary>
	/// 1048576 bytes is one MiB. Smaller sizes use KB, so 1536 shows as "1.5 KB".
	/// </summary>
	private string BackupSize(double size)
	{
		if (size >= 1048576)
		{
			return (size / 1048576).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
		}
		return (size / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
	}

	private string HistoryCar(Dictionary<string, object> row)
	{
		// A non-empty car_name wins; otherwise the raw car value is shown.
		return S(row, "car_name", "") != "" ? S(row, "car_name", "") : S(row, "car", "");
	}

	private string HistoryCarId(Dictionary<string, object> row)
	{
		return S(row, "car_id", S(row, "car", ""));
	}

	private DateTime HistoryDate(Dictionary<string, object> row)
	{
		// started is read as Unix seconds. A missing value gives the 1970 epoch, converted to
		// local time.
		return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(N(row, "started", 0)).ToLocalTime();
	}

	private string HistoryDuration(double seconds)
	{
		// Negative durations clamp to zero. For example, 3700 s gives "1h 1m" and 125 s gives "2m
		// 5s".
		TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
		if (span.TotalHours >= 1)
		{
			return (int)span.TotalHours + "h " + span.Minutes + "m";
		}
		return (int)span.TotalMinutes + "m " + span.Seconds + "s";
	}

	private string HistoryLap(Dictionary<string, object> row)
	{
		double best = N(row, "best_ms", 0);
		// The negated comparison also treats NaN as no lap.
		if (!(best > 0))
		{
			return "—";
		}
		// The hour pattern applies at one hour or more, so 3725000 ms gives "1:02:05.000".
		return TimeSpan.FromMilliseconds(best).ToString(best >= 3600000 ? "h\\:mm\\:ss\\.fff" : "m\\:ss\\.fff");
	}

	private string HistoryTrack(Dictionary<string, object> row)
	{
		return S(row, "track", "") + (S(row, "layout", "") == "" ? "" : " · " + S(row, "layout", ""));
	}

	private static string LobbyAddress(Dictionary<string, object> row)
	{
		string ip = S(row, "server_ip", "");
		// The port is appended only when it is positive.
		return ip + (N(row, "server_tcp_port", 0) > 0 ? ":" + N(row, "server_tcp_port", 0).ToString(CultureInfo.InvariantCulture) : "");
	}

	private static string LobbyTrack(Dictionary<string, object> row)
	{
		return S(row, "track", "Unknown track") + (S(row, "layout", "") == "" ? "" : " · " + S(row, "layout", ""));
	}

	private static bool LobbyAllows(Dictionary<string, object> row, Dictionary<string, object> car)
	{
		// An empty or blank list allows every car. Otherwise an entry must appear, ignoring case,
		// inside the car's id or model.
		List<string> cars = Arr(row, "cars").Select(x => Convert.ToString(x)).Where(x => x != "").ToList();
		if (cars.Count == 0)
		{
			return true;
		}
		string id = S(car, "id", "");
		string model = S(car, "model", "");
		return cars.Any(x => id.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0 || model.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
	}

	private void SelectLobby(Dictionary<string, object> row, string carId)
	{
		// A lobby needs an IP and a positive TCP port before pick is touched.
		if (S(row, "server_ip", "") == "" || N(row, "server_tcp_port", 0) <= 0)
		{
			throw new InvalidOperationException("This lobby has no usable server address.");
		}
		// The address is compared before pick is overwritten, so it reflects the previous
		// selection. The stored password survives only when the same server is chosen again.
		bool sameServer = LobbyAddress(row) == LobbyAddress(pick);
		pick["via"] = "server";
		pick["server_id"] = S(row, "id", "");
		pick["local_id"] = "";
		pick["server_ip"] = S(row, "server_ip", "");
		pick["server_tcp_port"] = (int)N(row, "server_tcp_port", 0);
		// The UDP port falls back to the TCP port when it is missing or non-positive.
		pick["server_udp_port"] = (int)N(row, "server_udp_port", N(row, "server_tcp_port", 0));
		if (N(pick, "server_udp_port", 0) <= 0)
		{
			pick["server_udp_port"] = pick["server_tcp_port"];
		}
		pick["server_name"] = S(row, "name", LobbyAddress(row));
		pick["server_track"] = S(row, "track", "Track not supplied");
		pick["server_layout"] = S(row, "layout", "");
		pick["allowed_cars"] = Arr(row, "cars").ToArray();
		pick["car"] = carId;
		if (!sameServer)
		{
			pick["password"] = "";
		}
		lobbySelectedAddress = LobbyAddress(row);
	}

	private bool DrivePreferencesDirty()
	{
		// This always reports clean until driveData is loaded.
		return driveData != null && json.Serialize(pick) != savedDrivePreferences;
	}

	private Task FlushSettingsDrafts()
	{
		// A save still in progress is returned as-is, so callers share it. settingsDraftFlush must
		// never be null.
		if (!settingsDraftFlush.IsCompleted)
		{
			return settingsDraftFlush;
		}
		settingsDraftFlush = PersistSettingsDrafts();
		return settingsDraftFlush;
	}

	private void TitleBarColourChanged(object s, EventArgs e)
	{
		UpdateTitleBarColour();
	}

	private static void DragOverFiles(object s, DragEventArgs e)
	{
		// Only file drops are offered a copy effect; everything else shows no drop.
		e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}

	private void ReleaseResources(object s, EventArgs e)
	{
		// The closing flag is set before any cleanup runs.
		closing = true;
		if (settingsDraftTimer != null)
		{
			settingsDraftTimer.Stop();
		}
		foreach (Action cleanup in cleanups)
		{
			cleanup();
		}
		if (bridge != null)
		{
			bridge.Dispose();
		}
	}

	private static bool IsCapturePageArgument(string x)
	{
		return x.StartsWith("--capture-page=");
	}

	private void RefreshLayout()
	{
		UpdateLayout();
	}

	private void RelayoutWindow()
	{
		UpdateLayout();
	}

	private static bool IsStockContent(Dictionary<string, object> x)
	{
		// Content counts as stock when its mod flag is false or absent.
		return !B(x, "mod");
	}

	private static bool IsStockCar(Dictionary<string, object> x)
	{
		return !B(x, "mod");
	}

	private bool IsPickedCar(Dictionary<string, object> x)
	{
		return S(x, "id", "") == S(pick, "car", "");
	}

	private bool IsPickedTrack(Dictionary<string, object> x)
	{
		// Tracks match by index, and both sides default to 0 when it is missing.
		return N(x, "index", 0) == N(pick, "track_index", 0);
	}
}
