/*
 * Builds the Account page of the Garage window and runs the sign-in, sign-out and account actions
 * it offers. AccountPage reads the account state through Call. When signed_in is set, it lays out
 * the username, session, subscription, credits and cloud preset cards; otherwise it lays out a
 * sign-in form. It always ends with the server address section. The button handlers call account
 * endpoints, then refresh the account button and rebuild the page through Navigate("Account").
 * After each await, AccountPage compares its number with generation, and a build whose number no
 * longer matches stops adding controls. RentalServerForm holds the controls and state of the
 * server rental form.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window
{
    private sealed partial class SignInForm
    {
        /// <summary>
        /// Runs one sign-in or registration, with action set to "login" or "register" by the two
        /// click handlers through the signIn delegate. A mismatched confirmation stops only a
        /// registration, and it throws before anything is sent.
        /// </summary>
        public async Task Authenticate(string action)
        {
            SignInRequest request = new SignInRequest();
            request.form = this;
            request.context = context;
            request.action = action;
            if (request.action == "register" && password.Password != confirm.Password)
            {
                throw new InvalidOperationException("The passwords do not match.");
            }

            try
            {
                // The request object carries the form and the action, so its Send method can be
                // passed to BackupOperation as a delegate that takes no arguments.
                await context.garage.BackupOperation(request.Send);
            }
            finally
            {
                // Both password boxes are emptied whether the send succeeds or throws, so typed
                // passwords never stay in the form after an attempt.
                password.Clear();
                confirm.Clear();
            }

            // Reached only after a successful send; a failure propagates from the await above and
            // skips the button update, the page rebuild and the status text.
            await context.garage.UpdateAccountButton();
            await context.garage.Navigate("Account");
            context.garage.status.Text = request.action == "register" ? "Account created" : "Signed in";
        }

        /// <summary>
        /// Goes through the signIn delegate, which AccountPage sets to Authenticate, rather than
        /// calling Authenticate directly.
        /// </summary>
        public async Task SignInClicked()
        {
            await signIn.Invoke("login");
        }

        public async Task CreateAccountClicked()
        {
            await signIn.Invoke("register");
        }

        private sealed class SignInRequest { public SignInForm form; public AccountContext context; public string action; public Task Send() => form.SendSignIn(action); }
    }

    /// <summary>
    /// The status text changes only if the verify call returns without throwing; an error leaves it
    /// as it was and propagates to the caller.
    /// </summary>
    private async Task CheckConnection()
    {
        await Call("account/verify", null);
        status.Text = "Account connection confirmed";
    }

    private async Task SignOut()
    {
        // The logout error is held back so the account button and page are refreshed even when the
        // server call fails. It is rethrown only after that.
        Exception failure = null;
        try
        {
            await Call("account/logout", null);
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        await UpdateAccountButton();
        await Navigate("Account");
        if (failure != null)
        {
            throw failure;
        }
    }

    /// <summary>
    /// Unlike SignOut, a failed forget call throws before the button and page are refreshed.
    /// </summary>
    private async Task ForgetDevice()
    {
        await Call("account/forget", null);
        await UpdateAccountButton();
        await Navigate("Account");
    }

    private async Task RentServer()
    {
        await Navigate("Host");
    }

    /// <summary>
    /// mine is the number this build started with, and it is stored on the context shared by the
    /// page's helper objects.
    /// </summary>
    private async Task AccountPage(int mine)
    {
        AccountContext context = new AccountContext();
        context.mine = mine;
        context.garage = this;
        Dictionary<string, object> account = await Call("account", null);
        // The call may finish after generation has changed; when the numbers differ, the method
        // returns before adding anything to the page.
        if (context.mine != generation)
        {
            return;
        }

        page.Children.Add(Text("EVO Garage account", 28.0, true));
        TextBlock intro = Text("Your account keeps private copies of your settings presets on the Garage server. Upload and download when you choose. Local features work without signing in.", 14.0, false);
        intro.TextWrapping = TextWrapping.Wrap;
        page.Children.Add(intro);
        if (B(account, "signed_in"))
        {
            AccountPanel presets = new AccountPanel();
            presets.owner = context;
            // The username cards and the auto-renew box follow the subscription answer of the last
            // RefreshEntitlement: a first choice of name, or a rename that may cost credits.
            if (B(subscriptionInfo, "choose_username"))
            {
                // Both editors prefill the current username and share the AccountPanel and context
                // with the rest of the signed-in page.
                UsernameEditor naming = new UsernameEditor { panel = presets, owner = context, newName = Input("Username", S(account, "username", ""), false) };
                StackPanel choose = Card(page, "Choose your username");
                Field(choose, "Username · 3–24 letters, numbers or underscores", naming.newName, 420.0);
                Bar(choose).Children.Add(Btn("Save username", naming.SaveUsername, true));
            }
            else if (B(Obj(subscriptionInfo, "rename"), "available"))
            {
                // cost is the rename credits value truncated to int, and request starts as a new
                // GUID in "N" form, which is 32 hex digits with no hyphens.
                PaidUsernameEditor renaming = new PaidUsernameEditor { panel = presets, owner = context, cost = (int)N(Obj(subscriptionInfo, "rename"), "credits", 0.0), newName = Input("New username", S(account, "username", ""), false), request = Guid.NewGuid().ToString("N") };
                // Every edit of the new name calls NewRequest on the same editor.
                renaming.newName.TextChanged += renaming.NewRequest;
                StackPanel rename = Card(page, "Change username");
                // Only a cost of exactly 0 picks the free wording and button label; any other
                // value shows the fixed 50-credit text and label.
                rename.Children.Add(Text(renaming.cost == 0 ? "Your first name change is free. Later changes cost 50 EVO credits." : "Changing your name costs 50 EVO credits. Your account, mods and rentals stay with you.", 13.0, false));
                Field(rename, "Username · 3–24 letters, numbers or underscores", renaming.newName, 420.0);
                Bar(rename).Children.Add(Btn(renaming.cost == 0 ? "Rename · free" : "Rename · 50 credits", renaming.ChangeUsername, true));
            }

            StackPanel signedIn = Card(page, "Signed in as " + S(account, "username", ""));
            signedIn.Children.Add(Text("Server: " + S(account, "url", ""), 14.0, false));
            WrapPanel bar = Bar(signedIn);
            bar.Children.Add(Btn("Check connection", CheckConnection, true));
            bar.Children.Add(Btn("Sign out", SignOut, false));
            bar.Children.Add(Btn("Forget this device", ForgetDevice, false));
            // A linked Google account is shown as text; otherwise it can be linked here.
            if (S(subscriptionInfo, "google", "") != "")
            {
                signedIn.Children.Add(Text("Google sign-in: " + S(subscriptionInfo, "google", ""), 13.0, false));
            }
            else
            {
                bar.Children.Add(Btn("Link Google account", context.LinkGoogle, false));
            }

            StackPanel subscription = Card(page, "Subscription");
            // The box starts from auto_renew in the cached subscription info, and each click goes
            // to ToggleAutoRenew on the shared AccountPanel.
            presets.autoRenew = Check("Renew automatically from my credits", B(subscriptionInfo, "auto_renew"));
            presets.autoRenew.Click += presets.ToggleAutoRenew;
            subscription.Children.Add(presets.autoRenew);

            StackPanel credits = Card(page, "EVO credits");
            Dictionary<string, object> wallet = await Call("account/wallet", null);
            // This is the second generation check, made after the wallet call; cards already added
            // above stay on the page if the build stops here.
            if (context.mine != generation)
            {
                return;
            }

            if (B(wallet, "available"))
            {
                credits.Children.Add(Text(S(wallet, "balance", "") + " EVO credits available", 24.0, true));
                credits.Children.Add(Text(S(wallet, "funding", ""), 13.0, false));
                Bar(credits).Children.Add(Btn("Rent a server", RentServer, true));
                StackPanel history = (StackPanel)Section(credits, "Credit history").Content;
                List<Dictionary<string, object>> entries = Rows(wallet, "entries");
                foreach (Dictionary<string, object> entry in entries)
                {
                    // Display columns are added to each entry in place. A delta of 25 becomes
                    // "+25", while -10 stays "-10" because only positive values get a prefix, and
                    // 0 shows as "0".
                    entry["change"] = (N(entry, "delta", 0.0) > 0.0 ? "+" : "") + S(entry, "delta", "");
                    // created is read as seconds since the Unix epoch in UTC, so 3600 is one hour
                    // after it. The time is then shifted to the local zone and written with the
                    // culture's short date and time pattern "g".
                    DateTime localTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(N(entry, "created", 0.0)).ToLocalTime();
                    entry["date"] = localTime.ToString("g");
                }

                // Only these three keys become columns, in this order, so the raw delta and
                // created values are not shown.
                Table(history, entries, new string[]
                {
                    "change",
                    "reason",
                    "date"
                });
            }
            else
            {
                credits.Children.Add(Text(S(wallet, "message", ""), 14.0, false));
            }

            StackPanel cloud = Card(page, "Cloud presets");
            cloud.Children.Add(Text("Download saves a local copy. Use Presets at the bottom right to choose which categories to apply.", 13.0, false));
            presets.body = new StackPanel();
            cloud.Children.Add(presets.body);
            Bar(cloud).Children.Add(Btn("Load my cloud presets", presets.LoadPresets, true));
        }
        else
        {
            SignInForm form = new SignInForm();
            form.context = context;
            StackPanel signInCard = Card(page, "Sign in or create an account");
            form.username = Input("Username", "", false);
            Field(signInCard, "Username · 3–24 letters, numbers or underscores", form.username, 420.0);
            form.password = new PasswordBox();
            Field(signInCard, "Password · at least 12 characters", form.password, 420.0);
            form.confirm = new PasswordBox();
            Field(signInCard, "Confirm password · when creating an account", form.confirm, 420.0);
            form.remember = Check("Remember me on this Windows account", false);
            signInCard.Children.Add(form.remember);
            TextBlock note = Text("Passwords are sent through HTTPS and are never saved by Garage. Remember me protects the session with Windows encryption.", 13.0, false);
            note.TextWrapping = TextWrapping.Wrap;
            signInCard.Children.Add(note);
            // The delegate is set before the buttons exist, so both click handlers reach
            // Authenticate with their own action string.
            form.signIn = form.Authenticate;
            WrapPanel buttons = Bar(signInCard);
            Button signInButton = Btn("Sign in", form.SignInClicked, true);
            Button createButton = Btn("Create account", form.CreateAccountClicked, false);
            // Sign in and Create account stay disabled while no server address is known, but the
            // Google button is added enabled either way.
            signInButton.IsEnabled = createButton.IsEnabled = S(account, "url", "") != "";
            buttons.Children.Add(signInButton);
            buttons.Children.Add(createButton);
            buttons.Children.Add(Btn("Continue with Google", context.SignInWithGoogle, false));
            if (S(account, "url", "") == "")
            {
                signInCard.Children.Add(Text("The Oracle backend has not been connected yet. Set the server address below once it is deployed.", 13.0, false));
            }
        }

        // This section is built for both the signed-in and signed-out pages. context.url holds the
        // address input on the same context whose SaveServer the button calls.
        StackPanel server = (StackPanel)Section(page, "Server connection").Content;
        context.url = Input("EVO Garage HTTPS server address", S(account, "url", ""), false);
        Field(server, "Server address", context.url, 560.0);
        Bar(server).Children.Add(Btn("Save server address", context.SaveServer, false));
    }

    private sealed partial class RentalServerForm
    {
        public bool signedIn;

        public Dictionary<string, object> wallet;

        public TextBlock serverStatus;

        public StackPanel hosted;

        public int maximumPlayers;

        public TextBox name;

        public ComboBox tracks;

        public TextBox players;

        public TextBox duration;

        public int planHours;

        public TextBox hour;

        public TextBox minute;

        public TextBox multiplier;

        public Dictionary<string, ComboBox> combos;

        public CheckBox privateLobby;

        public CheckBox cycle;

        public CheckBox penalties;

        public PasswordBox driverPassword;

        public PasswordBox adminPassword;

        public HashSet<string> selectedCars;

        public HashSet<string> stockIds;

        public CheckBox allCars;

        public StackPanel carList;

        public Func<Dictionary<string, object>> values;

        public Button start;

        public Button rent;

        public Button stop;

        public Dictionary<string, object> ownRental;

        public TextBlock price;

        public Func<Task> refresh;

        public string purchaseId;

        public Garage owner;

        public int mine;

        /// <summary>
        /// IsChecked is a nullable bool, so comparing with true treats unchecked and indeterminate
        /// alike. The car list is enabled unless All cars is fully checked.
        /// </summary>
        public void AllCarsClicked(object s, RoutedEventArgs e)
        {
            this.carList.IsEnabled = this.allCars.IsChecked != true;
        }
    }
}
