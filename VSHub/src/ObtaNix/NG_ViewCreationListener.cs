/*
 * Passes every newly created text document view on to the shared hub singleton, so the hub hears
 * of each view as it opens.
 */
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

using VSHub;

namespace ObtaNix
{
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("text")]
    [TextViewRole("DOCUMENT")]
    public sealed class NG_ViewCreationListener : IWpfTextViewCreationListener
    {
        public void TextViewCreated(IWpfTextView qTextView)
        {
            Hub.Get().TextViewCreated(qTextView);

        }       // TextViewCreated

    }       // class NG_ViewCreationListener

}       // namespace ObtaNix
