/*
 * Exports a key processor provider for document views of any content type, ordered before the
 * default processor. It creates a new ViEmuKeyProcessor for each view it is asked about.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

using VSHub;

namespace ObtaNix
{

    [Export(typeof(IKeyProcessorProvider))]
    [ContentType("any")]
    [TextViewRole("DOCUMENT")]
    [Name("ViEmu Key Processor")]
    [Order(Before="default")]
    public class ViEmuKeyProcessorProvider : IKeyProcessorProvider
    {
        public virtual KeyProcessor GetAssociatedProcessor(IWpfTextView wpfTextView)
        {
            // Each call yields a fresh processor, so no processor state is shared between views.
            return new ViEmuKeyProcessor(wpfTextView);

        }       // GetAssociatedProcessor()

    }       // ViEmuKeyProcessorProvider

}       // namespace ObtaNix
