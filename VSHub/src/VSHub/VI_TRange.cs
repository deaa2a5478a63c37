/*
 * Holds a text range as one value: a beginning position, an ending position and a range kind, all
 * public fields with no checks.
 */
namespace VSHub
{
	using System.ComponentModel.Composition;
	using System.Diagnostics.CodeAnalysis;
	using System.Windows;
	using Microsoft;
	using Microsoft.VisualStudio;
	using Microsoft.VisualStudio.Package;
	using Microsoft.VisualStudio.Shell;
	using Microsoft.VisualStudio.Shell.Interop;
	using Microsoft.VisualStudio.Text;
	using Microsoft.VisualStudio.Text.Editor;
	using Microsoft.VisualStudio.Text.Operations;
	using Microsoft.VisualStudio.Text.Tagging;
	using Microsoft.VisualStudio.TextManager.Interop;

	using EnvDTE;
	using garvetia;


//	-----------------------------------------

	public struct VI_TRange
	{
		public VI_TPos posBeg;
		public VI_TPos posEnd;
		/// <summary>
		/// Nothing here enforces the order of posBeg and posEnd or their agreement with rngt.
		/// </summary>
		public TextRangeType rngt;
	}
}
