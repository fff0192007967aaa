/*
 * Builds the settings-presets page and runs the Google sign-in flow for the Garage window. The
 * page builder fetches preset data through Call, stops if another navigation has begun meanwhile,
 * then hands the search box, table and right-hand panel to a shared SettingsPresetsState whose
 * handlers do the filtering and display. PresetDeletion confirms, deletes, clears the selection
 * and navigates back, which rebuilds the page. Google sign-in opens the URL the server returns,
 * then polls every two seconds until the server stops reporting pending, the attempts run out or
 * the user navigates away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window
{
    private sealed partial class SettingsPresetsState
    {
        internal sealed partial class PresetDeletion
        {
            /// <summary>
            /// Gives access to the owning window, used for the dialog's owner, Call and Navigate.
            /// </summary>
            public SettingsPresetsState state;
            /// <summary>
            /// Read only for the preset name shown in the confirmation text.
            /// </summary>
            public Dictionary<string, object> row;
            public string id;

            public async Task Delete()
            {
                // Any answer other than Yes returns without calling the server.
                if (MessageBox.Show(this.state.owner, "Delete the saved preset ‘" + Garage.S(this.row, "name", "") + "’? Current settings will stay as they are.", "Delete preset", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                await this.state.owner.Call("settings/presets/delete", Garage.D(new object[] { "id", this.id }));
                // Cleared before Navigate so the rebuilt page does not start with the deleted
                // preset as the selection.
                this.state.owner.selectedSettingsPreset = "";
                await this.state.owner.Navigate("Settings presets");
            }
        }
    }

    private async Task SettingsPresetsPage(int mine)
    {
        SettingsPresetsState state = new SettingsPresetsState();
        state.owner = this;
        state.data = await this.Call("settings/presets", null);
        // The generation changes when another navigation starts during the await, so this stops a
        // stale page from drawing over the current one.
        if (mine != this.generation)
        {
            return;
        }
        this.PageTitle("Settings presets", null);
        TextBlock intro = this.Text("Save a whole configuration or just one category. Updating or applying selected categories leaves the others unchanged.", 14.0, false);
        intro.TextWrapping = TextWrapping.Wrap;
        this.page.Children.Add(intro);
        WrapPanel bar = this.Bar(this.page);
        bar.Children.Add(this.Btn("New preset", async () =>
        {
            // An empty selection followed by a rebuild is how the page is put into new-preset
            // mode.
            this.selectedSettingsPreset = "";
            await this.Navigate("Settings presets");
        }, true));
        bar.Children.Add(this.Btn("Edit game settings", async () =>
        {
            await this.Navigate("Game settings");
        }, false));
        bar.Children.Add(this.Btn("Session presets", async () =>
        {
            await this.Navigate("Session presets");
        }, false));
        bar.Children.Add(this.Btn("Open preset folder", state.OpenFolder, false));
        // A missing draft_count shows as 0.
        TextBlock drafts = this.Text(Garage.N(state.data, "draft_count", 0.0) + " game settings file(s) saved as Garage edits. Presets include these edits; applying to EVO requires the game closed.", 13.0, false);
        drafts.TextWrapping = TextWrapping.Wrap;
        this.page.Children.Add(drafts);
        StackPanel left = new StackPanel();
        state.right = new StackPanel();
        this.page.Children.Add(this.Split(left, state.right, 470.0));
        state.search = this.Input("Search settings presets", "", false);
        left.Children.Add(state.search);
        state.rows = Garage.Rows(state.data, "items");
        state.table = this.Table(left, state.rows, new string[] { "name", "categories", "kind" });
        // Handlers are attached only after rows and table exist, since Filter and PresetSelected
        // work on them.
        state.search.TextChanged += state.Filter;
        // show is set before any selection is made, because selecting a row below goes through
        // PresetSelected.
        state.show = state.ShowPreset;
        state.table.SelectionChanged += state.PresetSelected;
        // Setting SelectedItem raises SelectionChanged, which fills the right panel; with no
        // matching row no event fires, so show(null) is called directly.
        Dictionary<string, object> selected = state.rows.FirstOrDefault(this.ActivePreset);
        if (selected != null)
        {
            state.table.SelectedItem = selected;
        }
        else
        {
            state.show(null);
        }
    }

    private async Task UpdateAccountButton()
    {
        Dictionary<string, object> account = await this.Call("account", null);
        // A false or missing signed_in falls back to the generic "Account" label.
        this.accountButton.Content = (Garage.B(account, "signed_in") ? Garage.S(account, "username", "") : "Account");
        this.accountButton.ToolTip = (Garage.B(account, "signed_in") ? "Manage your EVO Garage account" : "Sign in or create an EVO Garage account");
        await this.RefreshEntitlement(false);
    }

    private async Task GoogleSignIn(int mine, bool link)
    {
        Dictionary<string, object> start = await this.Call("account/google-start", Garage.D(new object[] { "link", link }));
        this.OpenPath(Garage.S(start, "url", ""));
        this.status.Text = "Finish signing in with Google in your browser…";
        // 150 attempts with 2000 ms waits give roughly five minutes before the time-out message.
        for (int attempt = 0; attempt < 150; attempt++)
        {
            await Task.Delay(2000);
            // Leaving the page ends polling silently, without the time-out message.
            if (mine != this.generation)
            {
                return;
            }
            // The device value from the start response identifies this sign-in on every poll.
            Dictionary<string, object> poll = await this.Call("account/google-poll", Garage.D(new object[] { "device", Garage.S(start, "device", "") }));
            // Once pending is false the loop ends: the button is refreshed, the Account page opens
            // and the status is set.
            if (Garage.B(poll, "pending"))
            {
                continue;
            }
            await this.UpdateAccountButton();
            await this.Navigate("Account");
            this.status.Text = (link ? "Google account linked" : "Signed in with Google");
            return;
        }
        this.status.Text = "Google sign-in timed out. Try again.";
    }

    private sealed partial class AccountContext
    {
        public TextBox url;
        public Garage garage;
        /// <summary>
        /// Generation captured when the account page was built, passed on so sign-in polling stops
        /// once that page is left.
        /// </summary>
        public int mine;

        public async Task LinkGoogle()
        {
            await this.garage.GoogleSignIn(this.mine, true);
        }

        public async Task SignInWithGoogle()
        {
            await this.garage.GoogleSignIn(this.mine, false);
        }
    }
}
