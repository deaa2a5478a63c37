/*
 * Notice window offering a purchase link, an OK button that closes it, and a license-key button;
 * handlers match TrialAboutToExpire's.
 */
using System.Diagnostics;
using System.Windows;

namespace VTUIHelper
{
    public partial class TrialExpired : Window
    {
        public TrialExpired()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.product.example/purchase.html");
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonEnterLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            EnterLicense enterLicense = new EnterLicense();
            // Blocks until EnterLicense closes; the dialog result is discarded and this window is
            // not closed.
            enterLicense.ShowDialog();
        }
    }
}
