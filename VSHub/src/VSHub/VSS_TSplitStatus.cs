/*
 * Groups one code window with its primary and secondary views, the current and other view, and a
 * split flag.
 */
using System.Windows;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.TextManager.Interop; 
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Text.Operations;
using EnvDTE80;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Text.Tagging;


using EnvDTE;
using garvetia;


namespace VSHub
{
	struct VSS_TSplitStatus
	{
		public IVsCodeWindow 	srpCodeWindow;
		public IVsTextView 		srpPrimaryView;
		public IVsTextView 		srpSecondaryView;
		/// <summary>
		/// Nothing in the struct links these fields to each other.
		/// </summary>
		public IVsTextView 		pCurrentView;
		public IVsTextView 		pOtherView;
		/// <summary>
		/// bSplit is set on its own and is not derived from srpSecondaryView.
		/// </summary>
		public bool				bSplit;
	}
}
