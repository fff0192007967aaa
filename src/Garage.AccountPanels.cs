using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
public partial class Garage : Window {
 private sealed partial class nc {public async Task SaveServer(){await ddw.Call("account/server",D(new object[]{"url",url.Text}));await ddw.UpdateAccountButton();await ddw.Navigate("Account");}}
 private sealed class AccountPanel {
 public Garage.nc owner;
 public CheckBox autoRenew;
 public StackPanel body;
 /// <summary>
 /// The click has already flipped the box, so on failure it is flipped back to match the server.
 /// </summary>
 public async void ToggleAutoRenew(object s,RoutedEventArgs e){try{await owner.ddw.Call("account/auto-renew",D(new object[]{"enabled",autoRenew.IsChecked==true}));await owner.ddw.RefreshEntitlement(false);owner.ddw.status.Text="Auto-renew "+(autoRenew.IsChecked==true?"on":"off");}catch(Exception ex){autoRenew.IsChecked=!autoRenew.IsChecked;owner.ddw.Error(ex);}}
 /// <summary>
 /// Results are dropped if the generation changed during the request, so a reply for a page the
 /// user has already left never fills this body.
 /// </summary>
 public async Task LoadPresets(){Dictionary<string,object> p=await owner.ddw.Call("account/presets",null);if(owner.mine!=owner.ddw.generation)return;body.Children.Clear();DataGrid table=owner.ddw.Table(body,Rows(p,"items"),new string[]{"name","updated"});owner.ddw.Bar(body).Children.Add(owner.ddw.Btn("Download selected preset",async()=>{Dictionary<string,object> s=table.SelectedItem as Dictionary<string,object>??throwSelect();Dictionary<string,object> r=await owner.ddw.Call("account/presets/download",D(new object[]{"id",S(s,"id","")}));owner.ddw.selectedSettingsPreset=S(r,"id","");await owner.ddw.Navigate("Settings presets");owner.ddw.status.Text="Cloud preset saved locally · choose categories before applying";},true));}
 }
 private sealed class UsernameEditor {
 public Garage.AccountPanel panel;
 public Garage.nc owner;
 public TextBox newName;
 public async Task SaveUsername(){await owner.ddw.Call("account/username",D(new object[]{"username",newName.Text}));await owner.ddw.UpdateAccountButton();await owner.ddw.Navigate("Account");owner.ddw.status.Text="Username saved";}
 }
 private sealed class PaidUsernameEditor {
 public Garage.AccountPanel panel;
 public Garage.nc owner;
 public int cost;
 public TextBox newName;
 public string request;
 /// <summary>
 /// A new request value is made only when the name is edited, so resending the same name reuses it.
 /// </summary>
 public void NewRequest(object s,TextChangedEventArgs e){request = Guid.NewGuid().ToString("N");}
 /// <summary>
 /// The confirmation appears only when cost is above zero; a free change is sent straight away.
 /// </summary>
 public async Task ChangeUsername(){if(cost > 0 && MessageBox.Show((Window)owner.ddw,"Change your username to " + newName.Text + " for 50 EVO credits?","Change username",MessageBoxButton.YesNo,MessageBoxImage.Question) != MessageBoxResult.Yes)return;await owner.ddw.Call("account/username",D(new object[]{"username",newName.Text,"request",request,"credits",cost}));await owner.ddw.UpdateAccountButton();await owner.ddw.Navigate("Account");owner.ddw.status.Text="Username updated";}
 }
 private sealed partial class nh {
 public Garage.nc den;
 public TextBox username;
 public PasswordBox password;
 public PasswordBox confirm;
 public CheckBox remember;
 public Func<string,Task> signIn;
 /// <summary>
 /// An unset Remember box (null) is sent as false; action chooses between signing in and creating
 /// an account.
 /// </summary>
 private async Task SendSignIn(string action){await den.ddw.Call("account/signin",D(new object[]{"action",action,"username",username.Text,"password",password.Password,"remember",remember.IsChecked==true}));}
 }
}
