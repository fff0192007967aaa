using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

public partial class Garage : Window { }
