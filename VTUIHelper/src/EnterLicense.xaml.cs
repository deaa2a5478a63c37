/*
 * Collects a license key in a dialog. It prefills the key from the clipboard when the clipboard
 * text passes the license check. On OK it validates the text with the bridge license tools and
 * asks for confirmation when the key matches another product. It then writes the key under the
 * same registry name that the Settings window removes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace VTUIHelper
{
    public partial class EnterLicense : Window
    {
        public EnterLicense()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.product-site.example/support.html");
        }

        /// <summary>
        /// Runs on every activation. The empty-field test keeps any typed or pasted text, and it
        /// stops a later activation from replacing a key that was already prefilled.
        /// </summary>
        private void Window_OnActivate(object sender, EventArgs e)
        {
            if (licenseField.Text.Length == 0 && Clipboard.ContainsText())
            {
                String s = Clipboard.GetText();
                var t = new NGBridge.LicenseTools();
                if (t.LooksLikeLicense(s, "ViEmu for Visual Studio"))
                {
                    licenseField.Text = s;
                    textBlockNotice.Visibility = Visibility.Visible;
                }
            }
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            var t = new NGBridge.LicenseTools();
            Close();
            bool proceedToSave = true;
            bool rightKey = false;
            // True means the text parses as a license, and rightKey then tells whether it is for
            // this product. A false result here is reported as an invalid or partial paste.
            if (t.EditBoxHasLicenseKey(licenseField.Text, "ViEmu for Visual Studio", ref rightKey))
            {
                if (!rightKey)
                {
                    proceedToSave =
                        (MessageBox.Show("License key seems to be for another product. Are you sure you want to save it?",
                                          "ViEmu", MessageBoxButton.YesNo) == MessageBoxResult.Yes);
                }
                if (proceedToSave)
                {
                    if (t.SaveLicenseKey(licenseField.Text, "ViEmuVS", "ViEmu for Visual Studio"))
                    {
                        MessageBox.Show("License key saved. Please restart Visual Studio in order to apply it.");
                        Close();
                    }
                    else
                    {
                        MessageBox.Show("Error writing to registry, key not saved.");
                    }
                }
            }
            else
            {
                MessageBox.Show(
                    "The license doesn't appear to be valid, please copy and paste it again.\nPlease note that you must copy ALL the license key text, from the user name to the encoded text");
            }
        }
    }
}
