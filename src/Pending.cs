// Placeholders while the pages are joined one by one; each goes when its page lands.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
public partial class Garage : Window {
    Task InstallFiles(string[] paths) { throw new NotImplementedException(); }

    Task UpdateAccountButton() { throw new NotImplementedException(); }

    Task DrivePage(int c) { throw new NotImplementedException(); }

    Task SessionLibrary(int c) { throw new NotImplementedException(); }

    Task ContentBrowser(int c, bool cars) { throw new NotImplementedException(); }

    Task ContentPage(int c, WrapPanel tools) { throw new NotImplementedException(); }

    Task ModsPage(int c) { throw new NotImplementedException(); }

    Task SetupsPage(int c) { throw new NotImplementedException(); }

    Task ReplaysPage(int c) { throw new NotImplementedException(); }

    Task NewsPage(int c) { throw new NotImplementedException(); }

    Task LiveriesPage(int c) { throw new NotImplementedException(); }

    Task StorePage(int c) { throw new NotImplementedException(); }

    Task LobbiesPage(int c) { throw new NotImplementedException(); }

    Task HistoryPage(int c) { throw new NotImplementedException(); }

    Task ChallengesPage(int c) { throw new NotImplementedException(); }

    Task SettingsPage(int c) { throw new NotImplementedException(); }

    Task DiagnosticsPage(int c) { throw new NotImplementedException(); }

    Task BackupsPage(int c) { throw new NotImplementedException(); }

    Task SettingsPresetsPage(int c) { throw new NotImplementedException(); }

    Task AccountPage(int c) { throw new NotImplementedException(); }
}
