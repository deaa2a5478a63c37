/*
 * Registers a listener for text document views and exports an adornment layer named
 * "ViCaretAdornment", drawn after the "Caret" layer; the view-created callback does nothing.
 */
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace ObtaNix
{

    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    public sealed class Caret_ViewCreationListener : IWpfTextViewCreationListener
    {
        [Export]
        [Name("ViCaretAdornment")]
        [Order(After = "Caret")]
        public AdornmentLayerDefinition viCaretLayerDefinition = null;

        public void TextViewCreated(IWpfTextView qTextView)
        {

        }       // TextViewCreated()

    }       // class Caret_ViewCreationListener

}       // namespace ObtaNix
