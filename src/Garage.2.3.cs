using System.Windows;

public partial class Garage : Window {
}
