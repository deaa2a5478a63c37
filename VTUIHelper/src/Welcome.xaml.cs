/*
 * Shows the welcome dialog with a license-entry button. On OK it stores, in the user's registry
 * preferences, whether to show the welcome again.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VTUIHelper
{
    public partial class Welcome : Window
    {
        public Welcome()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.product-site.example");
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            String subKeyName = "Software\\Dranoto\\ViEmuVS\\Preferences";
            RegistryKey topKey = Registry.CurrentUser;
            // The key is opened writable so the value can be set, and a missing key is created
            // instead. If that also yields null, nothing is saved but the dialog still closes.
            RegistryKey subKey = topKey.OpenSubKey(subKeyName, true);
            if (subKey == null)
            {
                subKey = topKey.CreateSubKey(subKeyName);
            }
            if (subKey != null)
            {
                // The value is inverted: a ticked box stores 0 and an unticked one stores 1.
                subKey.SetValue("ShowWelcome", !(DontShowWelcome.IsChecked), RegistryValueKind.DWord);
                subKey.Close();
            }
            Close();
        }

        private void ButtonEnterLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            var f = new EnterLicense();
            f.ShowDialog();
        }

    }//class
}//namespace
