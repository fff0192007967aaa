/*
 * Account-screen helpers for the Garage window. Each class holds its controls plus an
 * AccountContext whose garage field reaches the window's Call, navigation and status bar. Most
 * actions send one request through Call, then refresh the account button and navigate to
 * "Account"; if Call throws, the later steps are skipped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
public partial class Garage : Window {
 private sealed partial class AccountContext {public async Task SaveServer(){await garage.Call("account/server",D(new object[]{"url",url.Text}));await garage.UpdateAccountButton();await garage.Navigate("Account");}}
 private sealed class AccountPanel {
 public Garage.AccountContext owner;
 public CheckBox autoRenew;
 public StackPanel body;
 /// <summary>
 /// This is an async void event handler. WPF has already flipped the checkbox before it runs, so on
 /// failure it flips it back to match the server and reports the error.
 /// </summary>
 public async void ToggleAutoRenew(object s,RoutedEventArgs e){try{await owner.garage.Call("account/auto-renew",D(new object[]{"enabled",autoRenew.IsChecked==true}));await owner.garage.RefreshEntitlement(false);owner.garage.status.Text="Auto-renew "+(autoRenew.IsChecked==true?"on":"off");}catch(Exception ex){autoRenew.IsChecked=!autoRenew.IsChecked;owner.garage.Error(ex);}}
 /// <summary>
 /// Before touching the UI, the generation check drops a response that arrives after the user has
 /// moved on. Otherwise stale rows would overwrite the current panel.
 /// </summary>
 public async Task LoadPresets(){Dictionary<string,object> p=await owner.garage.Call("account/presets",null);if(owner.mine!=owner.garage.generation)return;body.Children.Clear();DataGrid table=owner.garage.Table(body,Rows(p,"items"),new string[]{"name","updated"});owner.garage.Bar(body).Children.Add(owner.garage.Btn("Download selected preset",async()=>{Dictionary<string,object> s=table.SelectedItem as Dictionary<string,object>??throwSelect();Dictionary<string,object> r=await owner.garage.Call("account/presets/download",D(new object[]{"id",S(s,"id","")}));owner.garage.selectedSettingsPreset=S(r,"id","");await owner.garage.Navigate("Settings presets");owner.garage.status.Text="Cloud preset saved locally · choose categories before applying";},true));}
 }
 private sealed class UsernameEditor {
 public Garage.AccountPanel panel;
 public Garage.AccountContext owner;
 public TextBox newName;
 public async Task SaveUsername(){await owner.garage.Call("account/username",D(new object[]{"username",newName.Text}));await owner.garage.UpdateAccountButton();await owner.garage.Navigate("Account");owner.garage.status.Text="Username saved";}
 }
 private sealed class PaidUsernameEditor {
 public Garage.AccountPanel panel;
 public Garage.AccountContext owner;
 public int cost;
 public TextBox newName;
 public string request;
 /// <summary>
 /// The request id changes with every edit, so repeated submits of unchanged text reuse one id.
 /// </summary>
 public void NewRequest(object s,TextChangedEventArgs e){request = Guid.NewGuid().ToString("N");}
 /// <summary>
 /// The confirmation dialog appears only when cost is positive. A free change goes straight to the
 /// call.
 /// </summary>
 public async Task ChangeUsername(){if(cost > 0 && MessageBox.Show((Window)owner.garage,"Change your username to " + newName.Text + " for 50 EVO credits?","Change username",MessageBoxButton.YesNo,MessageBoxImage.Question) != MessageBoxResult.Yes)return;await owner.garage.Call("account/username",D(new object[]{"username",newName.Text,"request",request,"credits",cost}));await owner.garage.UpdateAccountButton();await owner.garage.Navigate("Account");owner.garage.status.Text="Username updated";}
 }
 private sealed partial class SignInForm {
 public Garage.AccountContext context;
 public TextBox username;
 public PasswordBox password;
 public PasswordBox confirm;
 public CheckBox remember;
 public Func<string,Task> signIn;
 /// <summary>
 /// The remember flag is true only when the checkbox is checked, so an unchecked or indeterminate
 /// box sends false.
 /// </summary>
 private async Task SendSignIn(string action){await context.garage.Call("account/signin",D(new object[]{"action",action,"username",username.Text,"password",password.Password,"remember",remember.IsChecked==true}));}
 }
}
