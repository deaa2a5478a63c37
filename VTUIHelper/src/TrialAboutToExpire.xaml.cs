/*
 * Notice window with a purchase link, an OK button that closes it, and a button that opens the
 * EnterLicense dialog; its handlers match TrialExpired's.
 */
using System.Diagnostics;
using System.Windows;

namespace VTUIHelper
{
    public partial class TrialAboutToExpire : Window
    {
        public TrialAboutToExpire()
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
            // Modal call: control returns here only after that dialog closes, and this window
            // stays open.
            enterLicense.ShowDialog();
        }
    }
}
