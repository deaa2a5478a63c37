/*
 * Shows the editor preference checkboxes, the licensee name and a link to local documentation, and
 * lets the user enter or remove the license key. Callers push stored values in with SetPrefValues,
 * which overrides the constructor defaults, and read each choice back through the matching GetPref
 * getter. OK sets DialogResult to true, which closes a window opened with ShowDialog. The license
 * buttons act at once, not on OK.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VTUIHelper
{
    public partial class Settings : Window
    {        
        /// <summary>
        /// Defaults used when SetPrefValues is never called: every box is checked except the VS
        /// mark, read-only warning, VS selection and Windows word wrap ones.
        /// </summary>
        public Settings()
        {            
            InitializeComponent();
            cbEnableViEmu.IsChecked = true;
            cbIgnoreCapslock.IsChecked = true;
            cbDefaultWinClipboard.IsChecked = true;
            cbBeepOnErrors.IsChecked = true;
            cbInsertVSMark.IsChecked = false;
            cbPreventROWarning.IsChecked = false;
            cbUseVSSelection.IsChecked = false;
            cbWindowsWordwrap.IsChecked = false;
            cbTextMarkers.IsChecked = true;
            cbAutoVRangeFromVSSel.IsChecked = true;
            cbIgnoreCase.IsChecked = true;
            cbSmartCase.IsChecked = true;
            cbHLSearch.IsChecked = true;
            cbIncSearch.IsChecked = true;
        }

        /// <summary>
        /// Points the local documentation link at s. Only a Content whose type is exactly Hyperlink
        /// is updated, and anything else is left unchanged. s must be an absolute URI or path,
        /// since the Uri constructor throws otherwise.
        /// </summary>
        public void SetDocsFile(String s)
        {
            if (labelLocalDoc.Content.GetType() == typeof(Hyperlink))
            {
                var hl = (Hyperlink) labelLocalDoc.Content;
                hl.NavigateUri = new Uri(s);
            }
        } 

        /// <summary>
        /// An empty name leaves the label's existing text; otherwise a name X shows as "Licensed
        /// to: X". A null name throws on the Length check.
        /// </summary>
        public void SetLicenseeName(String s)
        {
            if (s.Length > 0)
            {
                String installedFor = "Licensed to: ";
                installedFor += s;
                labelLicense.Content = installedFor;
            }
        }

        /// <summary>
        /// The arguments are in the same order as the checkboxes set in the constructor, and each
        /// one has a matching GetPref getter.
        /// </summary>
        public void SetPrefValues(bool enable, bool ignore_capslock, bool defaultwinclipboard, bool beep,
                                  bool ins_vs_mark, bool prevent_readonly, bool use_vs_sel, bool winwordwrap,
                                  bool text_markers, bool auto_visual_mode_from_vs_sel,
                                  bool ignorecase, bool smartcase, bool hlsearch, bool incsearch)
        {
            cbEnableViEmu.IsChecked = enable;
            cbIgnoreCapslock.IsChecked = ignore_capslock;
            cbDefaultWinClipboard.IsChecked = defaultwinclipboard;
            cbBeepOnErrors.IsChecked = beep;
            cbInsertVSMark.IsChecked = ins_vs_mark;
            cbPreventROWarning.IsChecked = prevent_readonly;
            cbUseVSSelection.IsChecked = use_vs_sel;
            cbWindowsWordwrap.IsChecked = winwordwrap;
            cbTextMarkers.IsChecked = text_markers;
            cbAutoVRangeFromVSSel.IsChecked = auto_visual_mode_from_vs_sel;
            cbIgnoreCase.IsChecked = ignorecase;
            cbSmartCase.IsChecked = smartcase;
            cbHLSearch.IsChecked = hlsearch;
            cbIncSearch.IsChecked = incsearch;
        }

        /// <summary>
        /// Each getter returns the box's current state, so it reflects the user's edits. .Value
        /// throws InvalidOperationException if a box is null (indeterminate).
        /// </summary>
        public bool GetPrefEnable()
        {
            return cbEnableViEmu.IsChecked.Value;
        }

        public bool GetPrefIgnoreCapsLock()
        {
            return cbIgnoreCapslock.IsChecked.Value;
        }

        public bool GetPrefDefaultWinClipboard()
        {
            return cbDefaultWinClipboard.IsChecked.Value;
        }

        public bool GetPrefBeep()
        {
            return cbBeepOnErrors.IsChecked.Value;
        }

        public bool GetPrefInsVSMark()
        {
            return cbInsertVSMark.IsChecked.Value;
        }

        public bool GetPrefPreventReadOnly()
        {
            return cbPreventROWarning.IsChecked.Value;
        }

        public bool GetPrefUseVSSel()
        {
            return cbUseVSSelection.IsChecked.Value;
        }

        public bool GetPrefWinWordWrap()
        {
            return cbWindowsWordwrap.IsChecked.Value;
        }

        public bool GetPrefTextMarkers()
        {
            return cbTextMarkers.IsChecked.Value;
        }

        public bool GetPrefAutoVisualMode()
        {
            return cbAutoVRangeFromVSSel.IsChecked.Value;
        }

        public bool GetPrefIgnoreCase()
        {
            return cbIgnoreCase.IsChecked.Value;
        }

        public bool GetPrefSmartCase()
        {
            return cbSmartCase.IsChecked.Value;
        }

        public bool GetPrefHLSearch()
        {
            return cbHLSearch.IsChecked.Value;
        }

        public bool GetPrefIncSearch()
        {
            return cbIncSearch.IsChecked.Value;
        }

        /// <summary>
        /// Opens the link's original string through the shell, so a local documentation path set by
        /// SetDocsFile opens with its associated program. A link without a NavigateUri does
        /// nothing.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            if (sender.GetType() == typeof(Hyperlink))
            {
                var hl = (Hyperlink)sender;
                if (hl.NavigateUri != null)
                    Process.Start(hl.NavigateUri.OriginalString);
            }
        }

        private void ButtonEnterLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            var f = new EnterLicense();
            f.ShowDialog();
        }

        private void btOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Acts on the registry immediately, not on OK. A false result is reported as no key having
        /// been stored.
        /// </summary>
        private void ButtonRemoveKey_Click(object sender, RoutedEventArgs e)
        {
            var t = new NGBridge.LicenseTools();
            if (t.RemoveLicenseKey("ViEmuVS"))
            {
                MessageBox.Show("License key removed from registry. Changes will take effect on the next VS session.");
            }
            else
            {
                MessageBox.Show("There was no license key in the registry, nothing removed.");
            }
        }
    }
}
