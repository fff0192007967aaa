/*
 * Builds the account page in the shared page panel in one async pass. It first fetches account
 * state and whether Google sign-in is offered. It then renders either the signed-in cards
 * (username, session, subscription, credits, cloud presets) or a sign-in form, followed by the
 * server address section. After each await, mine is compared with generation, so a pass whose
 * generation has moved on stops before adding controls. Subscription details are read from
 * subscriptionInfo, a field held outside this method, while account details come from the fresh
 * account response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class Garage : Window
{
    /// <summary>
    /// mine is the generation this render belongs to; handlers that rebuild the page pass the
    /// current generation, so only the newest render keeps drawing.
    /// </summary>
    async Task Settings(int mine)
    {
        var info=await Call("account");
        if(mine!=generation)return;
        bool google=false;
        // If the availability call fails, google stays false and no Google buttons appear on
        // either branch.
        try{google=B(await Call("account/google-available"),"available");}
        catch(InvalidOperationException){}
        if(mine!=generation)return;
        PageTitle("Your account");
        var intro=Text("Your account keeps private copies of your settings presets on the Garage server. Upload and download when you choose. Local features work without signing in.");
        intro.TextWrapping=TextWrapping.Wrap;
        page.Children.Add(intro);
        if(B(info,"signed_in")){
            // A pending first-time username choice takes precedence over the rename card, so at
            // most one of the two is shown.
            if(B(subscriptionInfo,"choose_username")){
                var naming=Card(page,"Choose your username");
                var help=Text("Other drivers see this name. You can choose it once: keep the suggestion or pick your own.",13);
                help.TextWrapping=TextWrapping.Wrap;naming.Children.Add(help);
                var newName=Input("Username",S(info,"username"));
                Field(naming,"Username · 3–24 letters, numbers or underscores",newName);
                Bar(naming).Children.Add(Btn("Save username",async()=>{
                    if(mine!=generation)return;
                    try{var result=await Call("account/username",Args("username",newName.Text));
                        // On success the whole page is rebuilt under the current generation so the
                        // saved name appears.
                        if(mine!=generation)return;Toast(result);await Settings(generation);}
                    catch(InvalidOperationException){}
                },true));
            }else if(B(Obj(Val(subscriptionInfo,"rename",null)),"available")){
                // A cost of 0 selects the free wording for both the text and the button; any other
                // value shows the fixed 50-credit wording.
                var rename=Obj(Val(subscriptionInfo,"rename",null));int cost=(int)N(rename,"credits");
                var naming=Card(page,"Change username");
                naming.Children.Add(Text(cost==0?"Your first name change is free. Later changes cost 50 EVO credits.":"Changing your name costs 50 EVO credits. Your account, mods and rentals stay with you.",13));
                var newName=Input("New username",S(info,"username"));
                Field(naming,"Username · 3–24 letters, numbers or underscores",newName);
                // request identifies one rename attempt: repeated clicks with unchanged text send
                // the same value, and any edit to the field draws a fresh one.
                string request=Guid.NewGuid().ToString("N");
                newName.TextChanged+=(s,e)=>request=Guid.NewGuid().ToString("N");
                Bar(naming).Children.Add(Btn(cost==0?"Rename · free":"Rename · 50 credits",async()=>{
                    if(mine!=generation)return;
                    try{var result=await Call("account/rename",Args("username",newName.Text,"request",request));
                        if(mine!=generation)return;Toast(result);await Settings(generation);}
                    catch(InvalidOperationException){}
                },true));
            }
            var session=Card(page,"Signed in as "+S(info,"username"));
            session.Children.Add(Text("Server: "+S(info,"url")));
            var row=Bar(session);
            row.Children.Add(Btn("Check connection",async()=>{try{Toast(await Call("account"));}catch(InvalidOperationException){}},true));
            // Sign out and Forget this device run FocusHome and the toast even when the server
            // call throws, because the catch only swallows the exception.
            row.Children.Add(Btn("Sign out",async()=>{try{await Call("account/logout",NoArgs());}catch(InvalidOperationException){}
                await FocusHome();Toast("Signed out.");},false));
            row.Children.Add(Btn("Forget this device",async()=>{
                try{await Call("account/forget",NoArgs());}catch(InvalidOperationException){}
                await FocusHome();Toast("This device is no longer linked.");
            },false));
            // An already linked Google account is shown as text; the link button appears only when
            // none is linked and availability was reported.
            if(S(subscriptionInfo,"google")!="")
                session.Children.Add(Text("Google sign-in: "+S(subscriptionInfo,"google"),13));
            else if(google)
                row.Children.Add(Btn("Link Google account",async()=>await GoogleAccount("account/link-google"),false));

            var subscription=Card(page,"Subscription");
            var plan=subscriptionInfo;
            // until is Unix seconds. For example, until 0 yields the epoch itself, which is why
            // the Ended text appends a date only when until is above 0.
            DateTime expires=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(N(plan,"until")).ToLocalTime();
            subscription.Children.Add(Text(B(plan,"active")?(B(plan,"trial")?"Free trial until ":"Active until ")+expires.ToString("d MMMM yyyy"):"Ended"+(N(plan,"until")>0?" on "+expires.ToString("d MMMM yyyy"):""),20,true));
            // The price falls back to 50 when the plan lacks it. The euro figure is that amount
            // divided by 100, with two decimals in invariant culture.
            var pricing=Text("New accounts start with 25 free credits, which pay for the first 15 days. After that your account costs "+S(plan,"price","50")+" EVO credits (€"+(N(plan,"price",50)/100).ToString("0.00",CultureInfo.InvariantCulture)+") a month. Without it Garage keeps single-player driving only.",13);
            pricing.TextWrapping=TextWrapping.Wrap;subscription.Children.Add(pricing);
            var renew=Check("Renew automatically from my credits",B(plan,"auto_renew"));subscription.Children.Add(renew);
            // The new checkbox state is sent at once, without rebuilding the page.
            renew.Click+=async(s,e)=>{
                if(mine!=generation)return;
                try{Toast(await Call("account/auto-renew",Args("enabled",renew.IsChecked==true)));}
                catch(InvalidOperationException){}
            };
            var subscriptionRow=Bar(subscription);
            subscriptionRow.Children.Add(Btn("Renew now · "+S(plan,"price","50")+" credits",async()=>{
                // After a successful payment the page is rebuilt so the new end date is shown.
                try{Toast(await Call("subscription/pay"));await Settings(generation);}
                catch(InvalidOperationException){}
            },false));
            subscriptionRow.Children.Add(Btn("Manage on the website",async()=>{
                try{Open("WebsiteAddress",await Call("subscription/portal"),"url");}
                catch(InvalidOperationException){}
            },false));

            var wallet=Card(page,"EVO credits");
            var balance=await Call("account/wallet");
            if(mine!=generation)return;
            // When the wallet is unavailable, only the server's message is shown in place of the
            // balance, buttons and history.
            if(B(balance,"available")){
                wallet.Children.Add(Text(S(balance,"balance","")+" EVO credits available",24,true));
                wallet.Children.Add(Text(S(balance,"funding",""),13));
                var rentRow=Bar(wallet);
                rentRow.Children.Add(Btn("Rent a server",async()=>{
                    // The page is rebuilt only when RentDialog returns true.
                    try{if(await RentDialog())await Settings(generation);}catch(InvalidOperationException){}
                },true));
                rentRow.Children.Add(Btn("Buy credits on Discord",async()=>{
                    // If the server reports that the link was opened, nothing more is shown;
                    // otherwise a toast gives the manual route.
                    try{if(B(await Call("account/credits-link"),"opened"))return;
                        Toast("Follow the Garage account linking instructions on Discord to buy EVO credits.");}
                    catch(InvalidOperationException){}
                },false));
                var history=(StackPanel)Section(wallet,"Credit history").Content;
                var entries=Rows(balance,"entries");
                // Display columns are added to each entry in place before the table is built. A
                // delta of 5 becomes +5, -3 stays -3 and 0 gets no sign. created is Unix seconds
                // shown as local short date and time.
                foreach(var item in entries){
                    item["change"]=(N(item,"delta")>0?"+":"")+S(item,"delta");
                    item["date"]=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(N(item,"created")).ToLocalTime().ToString("g");
                }
                Table(history,entries,"change","reason","date");
            }else wallet.Children.Add(Text(S(balance,"message")));

            var cloud=Card(page,"Cloud presets");
            cloud.Children.Add(Text("Download saves a local copy. Use Presets at the bottom right to choose which categories to apply.",13));
            var presetList=new StackPanel();cloud.Children.Add(presetList);
            // This is a local function so Delete handlers can call it again after removing a
            // preset. It captures mine, so a reload started from a superseded page returns at
            // once.
            async Task RefreshCloud()
            {
                if(mine!=generation)return;
                // The list is cleared only after the call succeeds, so a failed load leaves the
                // previous rows in place.
                try{var result=await Call("presets");if(mine!=generation)return;presetList.Children.Clear();var presets=Rows(result,"presets");
                    if(presets.Count==0)presetList.Children.Add(Text("You have no cloud presets yet."));
                    // id is declared inside the loop so each Download and Delete pair keeps its
                    // own preset.
                    foreach(var item in presets){string id=S(item,"preset_id");
                        var line=Bar(presetList);
                        // updated must match yyyyMMddHHmmss exactly, or DateTime.ParseExact throws
                        // FormatException.
                        line.Children.Add(Text(S(item,"name")+"  —  "+DateTime.ParseExact(S(item,"updated"),"yyyyMMddHHmmss",CultureInfo.InvariantCulture).ToString("g"),13));
                        line.Children.Add(Btn("Download",async()=>{if(mine!=generation)return;try{LocalPreset(await Call("presets/download",Args("preset_id",id)));Toast("Downloaded to this device.");}catch(InvalidOperationException){}},false));
                        // Delete asks for confirmation first and reloads the list only after the
                        // server call succeeds.
                        line.Children.Add(Btn("Delete",async()=>{if(mine!=generation)return;if(!Ask("Delete cloud preset","Delete "+S(item,"name")+" from your account?"))return;try{await Call("presets/delete",Args("preset_id",id));await RefreshCloud();}catch(InvalidOperationException){}},false));}}
                catch(InvalidOperationException){}
            }
            var cloudRow=Bar(cloud);
            // Presets are not fetched when the page renders; the list fills only when this button
            // is pressed.
            cloudRow.Children.Add(Btn("Load my cloud presets",RefreshCloud,true));
        }else{
            var auth=Card(page,"Sign in or create an account");
            var username=Input("Username","");Field(auth,"Username · 3–24 letters, numbers or underscores",username);
            var password=new PasswordBox();Field(auth,"Password · at least 12 characters",password);
            var confirm=new PasswordBox();Field(auth,"Confirm password · when creating an account",confirm);
            var remember=Check("Remember me on this Windows account",false);auth.Children.Add(remember);
            var keepText=Text("Passwords are sent through HTTPS and are never saved by Garage. Remember me protects the session with Windows encryption.",13);keepText.TextWrapping=TextWrapping.Wrap;auth.Children.Add(keepText);
            // Both sign-in buttons share this handler and differ only in the endpoint; confirm and
            // remember are sent for either path.
            Func<string,Task> signIn=async path=>{
                if(mine!=generation)return;
                try{
                    var result=await Call(path,Args("username",username.Text,"password",password.Password,"confirm",confirm.Password,"remember",remember.IsChecked==true));
                    if(mine!=generation)return;
                    // Password fields are cleared only after a successful call under the same
                    // generation, so a failed attempt keeps what was typed.
                    password.Clear();
                    confirm.Clear();
                    Toast(result);
                    await Navigate("home");
                }catch(InvalidOperationException){}
            };
            var authRow=Bar(auth);var login=Btn("Sign in",()=>signIn("account"),true);var create=Btn("Create account",()=>signIn("account/register"),false);
            if(google){
                var googleButton=Btn("Continue with Google",async()=>await GoogleAccount("account/google"),false);
                Bar(auth).Children.Add(googleButton);
                auth.Children.Add(Text("Opens Google in your browser. Garage never sees your Google password.",12));
            }
            // Without a saved server url, both buttons are disabled and a note points to the
            // server section below.
            login.IsEnabled=create.IsEnabled=S(info,"url","")!="";
            authRow.Children.Add(login);authRow.Children.Add(create);
            if(S(info,"url","")=="")auth.Children.Add(Text("The Oracle backend has not been connected yet. Set the server address below once it is deployed.",13));
        }
        // This section is added in both branches, so an address can be set before signing in.
        var server=(StackPanel)Section(page,"Server connection").Content;
        var address=Input("EVO Garage HTTPS server address",S(info,"url",""));
        Field(server,"Server address",address,560);
        Bar(server).Children.Add(Btn("Save server address",async()=>{
            if(mine!=generation)return;
            // The address is trimmed before saving, and the page is then rebuilt from a fresh
            // account response.
            try{await Server(address.Text.Trim());await Settings(generation);}catch(InvalidOperationException){}
        },false));
    }
}
