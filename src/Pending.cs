// Placeholders while the pages are joined one by one; each goes when its page lands.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
public partial class Garage : Window {

    Task UpdateAccountButton() { throw new NotImplementedException(); }

    Task HostingPage(int c) { throw new NotImplementedException(); }

    Task BackupsPage(int c) { throw new NotImplementedException(); }

    Task SettingsPresetsPage(int c) { throw new NotImplementedException(); }

    Task AccountPage(int c) { throw new NotImplementedException(); }
}
