/*
 * Sets how text classified as "ViEmu Incremental Search" is drawn: white text on an opaque black
 * background, visible to users in font and colour settings, and ordered after Priority.High
 * formats.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace VSHub
{
    [Export( typeof( EditorFormatDefinition ) )]
    [Name( "ViEmuIncSearch" )]
    [Order( After = Priority.High )]
    // This is the type name from your ViEmuSelectionClassifierProvider
    [ClassificationType( ClassificationTypeNames = "ViEmu Incremental Search" )]
    [UserVisible( true )]
    public class ViEmuIncSearchFormatDef : ClassificationFormatDefinition
    {
        public ViEmuIncSearchFormatDef()
        {
            DisplayName = "ViEmu Incremental Search";
            BackgroundOpacity = 1;
            BackgroundColor = Colors.Black;
            ForegroundColor = Colors.White;
        }
    }
}
