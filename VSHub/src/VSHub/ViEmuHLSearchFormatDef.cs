/*
 * Sets how text classified as "ViEmu HLSearch" is drawn: black on an opaque yellow background,
 * shown to users under the display name, and ordered after Priority.High formats.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace VSHub
{
    [Export( typeof( EditorFormatDefinition ) )]
    [Name( "ViEmuHLSearch" )]
    [Order( After = Priority.High )]
    // This is the type name from your ViEmuSelectionClassifierProvider
    [ClassificationType( ClassificationTypeNames = "ViEmu HLSearch" )]
    [UserVisible( true )]
    public class ViEmuHLSearchFormatDef : ClassificationFormatDefinition
    {
        public ViEmuHLSearchFormatDef()
        {
            DisplayName = "ViEmu HLSearch Font";
            BackgroundOpacity = 1;
            BackgroundColor = Colors.Yellow;
            ForegroundColor = Colors.Black;
        }
    }
}
