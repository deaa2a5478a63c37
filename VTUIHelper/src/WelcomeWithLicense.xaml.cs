/*
 * A welcome dialog like the plain one but without license entry. On OK it saves the
 * don't-show-again choice to the same ShowWelcome registry value.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VTUIHelper
{
    public partial class WelcomeWithLicense : Window
    {
        public WelcomeWithLicense()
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
            // Opened writable and created when absent. ShowWelcome holds the inverse of the
            // checkbox, stored as a DWORD.
            RegistryKey subKey = topKey.OpenSubKey(subKeyName, true);
            if (subKey == null)
            {
                subKey = topKey.CreateSubKey(subKeyName);
            }
            if (subKey != null)
            {
                subKey.SetValue("ShowWelcome", !(DontShowWelcome.IsChecked), RegistryValueKind.DWord);
                subKey.Close();
            }
            Close();
        }
    }
}
