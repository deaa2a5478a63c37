/*
 * Notice window whose handlers pass two web addresses to Process.Start, close the window on OK, or
 * open the EnterLicense dialog; no code here reads or changes license state.
 */
using System.Diagnostics;
using System.Windows;

namespace VTUIHelper
{
    public partial class SupportExpired : Window
    {
        public SupportExpired()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate_CustomerArea(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.vendor.example/customer-area");
        }

        private void Hyperlink_RequestNavigate_OlderVersions(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.product.example/older-versions");
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonEnterLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the EnterLicense window closes, and its result is ignored,
            // so this notice stays open afterwards.
            EnterLicense enterLicense = new EnterLicense();
            enterLicense.ShowDialog();
        }
    }
}
