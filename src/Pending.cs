// Placeholders while the pages are joined one by one; each goes when its page lands.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
public partial class Garage : Window {

    Task HostingPage(int c) { throw new NotImplementedException(); }

}
