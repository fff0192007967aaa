/*
 * Builds the settings for a cloud-hosted lobby from the form's controls and drives the rent,
 * start, stop, save and self-test requests through the owning window's Call and Act methods.
 * RefreshStatus reads hosting status and the user's own rental, then rebuilds the button states
 * and the hosted panel from scratch. After each await it compares the form's mine value with the
 * owner's generation and stops on a mismatch, so results that arrive after that change leave the
 * controls alone. The request methods clear both password boxes once their request finishes, and
 * several finish by running refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

public partial class Garage : Window {
	private sealed partial class ServerForm {
		public Dictionary<string, object> BasicValues() {
			Keyboard.ClearFocus();
			// Copying into a set means a car that is both selected and in the stock list is sent
			// only once when all cars is checked.
			var chosenIds = new HashSet<string>(this.selectedCars);
			if (this.allCars.IsChecked == true) {
				chosenIds.UnionWith(this.stockIds);
			}
			// An empty set fails here, before any request is built or sent.
			if (chosenIds.Count == 0) {
				throw new InvalidOperationException("Choose at least one allowed car.");
			}
			// Practice minutes are sent as seconds, so 90 becomes 5400. The hours value comes from
			// the last status refresh, and is 720 when status has no plan_hours.
			var configuration = Garage.D("name", this.name.Text, "track_index", Garage.Selected(this.tracks).Value, "max_players", Garage.Integer(this.players, "Players", 1, this.maximumPlayers), "practice_duration", (Garage.Integer(this.duration, "Practice minutes", 1, 360) * 60), "hours", this.planHours, "tod_hour", Garage.Integer(this.hour, "Hour", 0, 23), "tod_minute", Garage.Integer(this.minute, "Minute", 0, 59), "time_mult", Garage.Integer(this.multiplier, "Time speed", 0, 60), "no_lobby", this.privateLobby.IsChecked == true, "cycle", this.cycle.IsChecked == true, "penalties", this.penalties.IsChecked == true, "cars", chosenIds.ToArray(), "driver_password", this.driverPassword.Password, "admin_password", this.adminPassword.Password);
			// Each combo entry is written after the base keys, so a combo whose key matches one of
			// them replaces that value.
			foreach (var pair in this.combos) {
				configuration[pair.Key] = Garage.Selected(pair.Value).Value;
			}
			return configuration;
		}

		public async Task RefreshStatus() {
			var status = await this.owner.Call("cloud-hosting/status", null);
			if (this.mine != this.owner.generation) return;
			this.serverStatus.Text = Garage.S(status, "message", "") + " · " + Garage.S(status, "free", "") + " of " + Garage.S(status, "slots", "") + " lobby slots free";
			this.planHours = (int)Garage.N(status, "plan_hours", 720.0);
			this.price.Text = Garage.S(status, "plan_credits", "10") + " EVO credits / 30 days" + (Garage.B(status, "sales_enabled") ? "" : " · sales not enabled yet");
			this.rent.Content = "Create server · " + Garage.S(status, "plan_credits", "10") + " credits";
			// Rent is enabled only when all four conditions hold, including more than zero free
			// slots.
			this.rent.IsEnabled = this.signedIn && Garage.B(this.wallet, "available") && Garage.B(status, "sales_enabled") && Garage.N(status, "free", 0.0) > 0.0;
			// Start and stop begin disabled and are enabled again only in the signed-in branch
			// below.
			this.start.IsEnabled = false;
			this.stop.IsEnabled = false;
			this.hosted.Children.Clear();
			if (this.signedIn) {
				var mine = await this.owner.Call("cloud-hosting/mine", null);
				if (this.mine != this.owner.generation) return;
				this.ownRental = Garage.Obj(Garage.Val(mine, "rental", null));
				// Expiry is in Unix seconds and is compared with the current UTC time: expires
				// 1700000100 against a current time of 1700000000 counts as active.
				var active = Garage.S(this.ownRental, "status", "") == "active" && Garage.N(this.ownRental, "expires", 0.0) > DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
				this.start.IsEnabled = active && Garage.S(status, "phase", "") == "ready";
				this.stop.IsEnabled = active;
				// An existing pending, active or ending rental turns Rent off even when the status
				// checks above turned it on.
				if ((new string[] { "pending", "active", "ending" }).Contains(Garage.S(this.ownRental, "status", ""))) this.rent.IsEnabled = false;
				if (this.ownRental.Count > 0) {
					this.hosted.Children.Add(this.owner.Text("Your rental · " + Garage.S(this.ownRental, "status", "") + " · " + Garage.S(this.ownRental, "credits", "") + " credits", 16.0, true));
					if (Garage.N(this.ownRental, "expires", 0.0) > 0.0) this.hosted.Children.Add(this.owner.Text("Expires: " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Garage.N(this.ownRental, "expires", 0.0)).ToLocalTime().ToString("g"), 14.0, false));
					if (Garage.S(this.ownRental, "reason", "") != "") this.hosted.Children.Add(this.owner.Text(Garage.S(this.ownRental, "reason", ""), 14.0, false));
					if (Garage.S(this.ownRental, "status", "") == "pending") this.hosted.Children.Add(this.owner.Text("Credits held while the server starts. Refresh to check progress.", 13.0, false));
					if (active) this.hosted.Children.Add(this.owner.Text("Stopping preserves your rental. Restart for no extra credits before expiry. Rental time continues while stopped.", 13.0, false));
				}
				var lobby = Garage.Obj(Garage.Val(mine, "lobby", null));
				if (lobby.Count > 0) {
					this.hosted.Children.Add(this.owner.Text("Your lobby: " + Garage.S(lobby, "name", "") + " · " + Garage.S(lobby, "phase", ""), 16.0, true));
					var address = this.owner.Input("Cloud lobby address", Garage.S(lobby, "address", ""), false);
					address.IsReadOnly = true;
					this.owner.Field(this.hosted, "Join by this address in Drive", address, 360.0);
				}
			}
			// Public lobbies are listed whether or not the user is signed in.
			var rows = Garage.Rows(status, "lobbies");
			if (rows.Count > 0) {
				this.hosted.Children.Add(this.owner.Text("Public cloud lobbies", 16.0, true));
				this.owner.Table(this.hosted, rows, new string[] { "name", "host", "track", "address", "phase" });
			}
		}

		public async Task Rent() {
			var values = this.values();
			var quote = await this.owner.Call("cloud-hosting/quote", Garage.D(new object[] { "hours", values["hours"] }));
			var estimate = quote;
			// The quote's can_rent flag is checked before the user is asked to confirm anything.
			if (!Garage.B(estimate, "can_rent")) throw new InvalidOperationException("Rental unavailable. Check available slots, your credit balance and existing rental.");
			// The remaining figure is balance minus cost, rounded to a whole number: a balance of
			// 25 and a cost of 10 shows 15.
			var confirmation = "Create a server for 30 days for " + Garage.S(estimate, "cost", "") + " EVO credits?\n\nAvailable: " + Garage.S(estimate, "balance", "") + " credits\nRemaining after purchase: " + (Garage.N(estimate, "balance", 0.0) - Garage.N(estimate, "cost", 0.0)).ToString("0") + " credits\n\nTime starts once startup is confirmed. Stop/restart does not pause or extend the rental. A failed start is refunded after cleanup.";
			// Any answer other than OK returns without sending the rent request.
			if (System.Windows.MessageBox.Show(this.owner, confirmation, "Confirm server rental", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
			// The quoted cost and this form's purchaseId are added to the same settings that were
			// sent for the quote.
			values["expected_cost"] = Garage.Val(estimate, "cost", null);
			values["request_key"] = this.purchaseId;
			this.rent.IsEnabled = false;
			// The passwords are cleared whether the request succeeds or throws. If it throws, the
			// status text and navigation below are skipped.
			try { await this.owner.Call("cloud-hosting/rent", values); } finally { this.driverPassword.Clear(); this.adminPassword.Clear(); }
			this.owner.status.Text = "Rental requested · credits held while starting";
			await this.owner.Navigate("Host");
		}

		public async Task StartRented() {
			// The start request uses the same settings builder as renting, and the passwords are
			// cleared afterwards just as they are there.
			try { await this.owner.Call("cloud-hosting/start", this.values()); } finally { this.driverPassword.Clear(); this.adminPassword.Clear(); }
			this.owner.status.Text = "Starting rented server · no extra credits charged";
			await this.refresh();
		}

		public async Task SaveHostingProfile() {
			await this.owner.Act("cloud-hosting/save", this.values(), "Cloud hosting profile saved", false);
		}

		/// <summary>
		/// Stop sends no settings, and the status panel is reloaded after the stop request.
		/// </summary>
		public async Task StopRented() {
			await this.owner.Act("cloud-hosting/stop", null, "Server stopped · rental retained until expiry", false);
			await this.refresh();
		}

		public async Task Refresh() {
			await this.refresh();
		}

		public async Task ValidateServer() {
			// Only the start of validation is reported, so the refresh that follows may not yet
			// show its result.
			await this.owner.Act("cloud-hosting/selftest", null, "Cloud validation started · refresh status after a minute", false);
			await this.refresh();
		}
	}
}
