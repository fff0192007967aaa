/*
 * Four async methods route the window to the "Account" or "Host" view through Navigate, and two of
 * them first set the shared hostOnThisPC flag.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Web.UI;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Net.NetworkInformation;

public partial class Garage : Window
{
    /// <summary>
    /// Account does the same as OpenAccount and ShowAccount: navigate to "Account".
    /// </summary>
    public async Task Account()
    {
        await Navigate("Account");
    }
    public async Task ShowLocalHosting()
    {
        // Set before Navigate, so the flag is already true when navigation runs.
        hostOnThisPC = true;
        await Navigate("Host");
    }
    public async Task Logout()
    {
        // Cleared before going to "Host".
        hostOnThisPC = false;
        await Navigate("Host");
    }
    public async Task Host()
    {
        // Leaves hostOnThisPC at whatever value it last had.
        await Navigate("Host");
    }
}
