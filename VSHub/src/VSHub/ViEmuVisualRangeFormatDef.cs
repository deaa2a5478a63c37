/*
 * Sets how text classified as "ViEmu Visual Range" is drawn: black text on a light gray
 * background, visible to users in font and colour settings, and ordered after Priority.High
 * formats.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace VSHub
{
    [Export( typeof( EditorFormatDefinition ) )]
    [Name( "ViEmuVisualRange" )]
    [UserVisible( true )]
    [Order( After = Priority.High )]
    // This is the type name from your ViEmuSelectionClassifierProvider
    [ClassificationType( ClassificationTypeNames = "ViEmu Visual Range" )]
    public class ViEmuVisualRangeFormatDef : ClassificationFormatDefinition
    {
        public ViEmuVisualRangeFormatDef()
        {
            DisplayName = "ViEmu Visual Range Font";
            // Opacity must be a value between 0 and 1
            BackgroundOpacity = 1;
            // With opacity 1 the gray fully covers the background beneath it.
            BackgroundColor = Colors.LightGray;
            ForegroundColor = Colors.Black;
        }
    }
}
