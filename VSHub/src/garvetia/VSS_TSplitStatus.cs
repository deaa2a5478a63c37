/*
 * Holds a code window, its primary and secondary views, which of them is current and which is the
 * other, and whether the window is split.
 */
using System;

using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;



namespace garvetia
{
    internal struct VSS_TSplitStatus
    {
        public IVsCodeWindow    srpCodeWindow;
        public IVsTextView      srpPrimaryView;
        public IVsTextView      srpSecondaryView;
        public IVsTextView      pCurrentView;
        public IVsTextView      pOtherView;
        public Boolean          bSplit;
    }

}       // namespace garvetia
