/*
 * A notice window with a link to the purchase page, a button that opens the modal key-entry
 * dialog, and an OK button that only closes the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace VTUIHelper
{
    public partial class WrongLicense : Window
    {
        public WrongLicense()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.product-site.example/purchase.html");
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonEnterLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            var f = new EnterLicense();
            f.ShowDialog();
        }
    }
}
