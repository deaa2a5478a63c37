/*
 * Collects Visual Studio shell services and editor component-model services once, when the object
 * is built, and hands them out through getter methods. The constructor sets every field to null
 * and then calls RetrieveServices. That method queries the package's service provider for the
 * shell interfaces and the global component model for the editor services. Any exception is
 * swallowed, so a service that cannot be obtained simply stays null. Getters return the cached
 * reference as is, so callers must check for null. The file-path and view-adapter helpers route
 * their work through the cached editor factories and return false or null when a factory is
 * missing.
 */
namespace VSHub
{
    using EnvDTE;
    using Microsoft.VisualStudio.ComponentModelHost;
    using Microsoft.VisualStudio.ExtensionManager;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Adornments;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio.Text.Classification;
    using Microsoft.VisualStudio.Text.Outlining;
    using Microsoft.VisualStudio.Text.Tagging;
    using Microsoft.VisualStudio.Editor;
    using Microsoft.VisualStudio.Utilities;
    using Microsoft.VisualStudio.TextManager.Interop;
    using System;
    using System.ComponentModel.Design;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Nothing refreshes the cached references after construction, because RetrieveServices is
    /// private and only the constructor calls it here.
    /// </summary>
    public class EditorServices
    {
        // MSVS package object we use to retrieve services
        Package m_qPackage;

        // V.S.Shell services we need to query via ServiceProvider
        IVsLinkedUndoTransactionManager m_srqLinkedUndoManager;
        /// <summary>
        /// Assigned twice in RetrieveServices; the later query's result is the one kept.
        /// </summary>
        DTE m_srqDTE;
        IVsHiddenTextManager m_srqHiddenTextManager;
        IVsTextManager m_srqTextManager;
        ILocalRegistry2 m_srqLR2;
        IVsStatusbar m_srqStatusBar;
        IVsOutputWindow m_srqOutputWindow;
        IVsCommandWindow m_srqCommandWindow;
        IVsFontAndColorStorage m_srqFontAndColorStorage;
        OleMenuCommandService m_srqMenuCommandService;
        IVsExtensionManager m_srqExtensionManager;
        // V.S.Text services we need to query via ComponentModel Service Locator
        ITextDocumentFactoryService m_TextDocFctSvc;
        ITextEditorFactoryService m_TextEdFactSvc;
        IVsEditorAdaptersFactoryService m_EdAdaptersFctSvc;
        IContentTypeRegistryService m_ContentTypeRS;
        IClassificationTypeRegistryService m_ClassificationTypeRS;
        IOutliningManagerService m_OutliningMngSvc;
        ITextMarkerProviderFactory m_TextMarkerPF;
        IViewTagAggregatorFactoryService m_ViewTagAggregatorFS;
        IEditorFormatMapService m_qEdFmtMapSvc;

        /// <summary>
        /// True only when all twenty cached references came back non-null; while true,
        /// RetrieveServices issues no queries at all.
        /// </summary>
        bool m_bServicesRetrieved;


        /// <summary>
        /// If qPackage is null, no service is queried, so every getter, GetServiceProvider
        /// included, returns null.
        /// </summary>
        public EditorServices(Package qPackage)
        {
            m_qPackage = qPackage;

            m_srqLinkedUndoManager= null;
            m_srqDTE= null;
            m_srqHiddenTextManager= null;
            m_srqTextManager= null;
            m_srqLR2= null;
            m_srqStatusBar = null;
            m_srqOutputWindow = null;
            m_srqCommandWindow= null;
            m_srqFontAndColorStorage = null;
            m_srqMenuCommandService = null;
            m_srqExtensionManager = null;
            m_TextDocFctSvc = null;
            m_TextEdFactSvc = null;
            m_EdAdaptersFctSvc = null;
            m_ContentTypeRS = null;
            m_ClassificationTypeRS = null;
            m_OutliningMngSvc = null;
            m_TextMarkerPF = null;
            m_ViewTagAggregatorFS = null;
            m_qEdFmtMapSvc = null;

            m_bServicesRetrieved = false;

            RetrieveServices();
        }


        #region get_services

        /// <summary>
        /// Package implements System.IServiceProvider, so the package itself is returned, letting
        /// callers query services that are not cached here.
        /// </summary>
        public IServiceProvider GetServiceProvider() { return m_qPackage; }

        // if this succeeds, file path will not be empty (don't test it here, because it makes the method useless for creating new docs)
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetFilePath(ITextView text_view, ref string filepath)
        {
            // Delegates to the buffer overload through the view's TextBuffer property, so
            // text_view must not be null or this line throws NullReferenceException.
            return GetFilePath(text_view.TextBuffer, ref filepath);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetFilePath(ITextBuffer text_buffer, ref string filepath)
        {
            // Reads the factory cached at construction; it is null when the component model or
            // this service could not be obtained.
            ITextDocumentFactoryService factory= m_TextDocFctSvc;

            // On this failure path filepath is left untouched, so the caller's previous value
            // survives.
            if (factory == null)
                return false;

            ITextDocument textDoc = null;
            // A false result here also leaves filepath unchanged, which lets callers keep a
            // default value when the buffer has no associated text document.
            if (!factory.TryGetTextDocument(text_buffer, out textDoc))
                return false;

            filepath = textDoc.FilePath;
            return true;
        }

        /// <summary>
        /// Returns null either when the adapter factory service is missing or when the factory
        /// itself returns null; callers cannot tell these two cases apart.
        /// </summary>
        public IWpfTextView GetWpfTextView(IVsTextView viewAdapter)
        {
            IVsEditorAdaptersFactoryService fctsvc= m_EdAdaptersFctSvc;
            if (fctsvc == null) return null;
            return fctsvc.GetWpfTextView(viewAdapter);
        }

        /// <summary>
        /// Does the reverse mapping of GetWpfTextView, from the editor's ITextView back to the
        /// legacy IVsTextView adapter, with the same null-on-missing-factory behaviour.
        /// </summary>
        public IVsTextView GetViewAdapter(ITextView textView)
        {
            IVsEditorAdaptersFactoryService fctsvc= m_EdAdaptersFctSvc;
            if (fctsvc == null) return null;
            return fctsvc.GetViewAdapter(textView);
        }

        public IVsHiddenTextManager GetHiddenTextManager() { return m_srqHiddenTextManager; }

        public IVsLinkedUndoTransactionManager GetLinkedUndoManager() { return m_srqLinkedUndoManager; }

        public DTE GetDTE() { return m_srqDTE; }

        public ILocalRegistry2 GetLocalRegistry2() { return m_srqLR2; }

        public IVsStatusbar GetVsStatusBar() { return m_srqStatusBar; }

        public IVsOutputWindow GetVSOutputWindow() { return m_srqOutputWindow; }

        public IVsCommandWindow GetVSCommandWindow() { return m_srqCommandWindow; }

        public IVsTextManager GetTextManager() { return m_srqTextManager; }

        public IVsFontAndColorStorage GetFontAndColorStorage() { return m_srqFontAndColorStorage; }

        public OleMenuCommandService GetMenuCommandService() { return m_srqMenuCommandService; }	// dialog launching

        public IVsExtensionManager GetExtensionManager() { return m_srqExtensionManager; }

        public ITextDocumentFactoryService GetTextDocFactorySvc() { return m_TextDocFctSvc; }

        public ITextEditorFactoryService GetTextEdFactorySvc() { return m_TextEdFactSvc; }

        public IVsEditorAdaptersFactoryService GetEdAdaptersFactorySvc() { return m_EdAdaptersFctSvc; }

        public IContentTypeRegistryService GetContentTypeRegSvc() { return m_ContentTypeRS; }

        public IClassificationTypeRegistryService GetClassificationTypeRegSvc() { return m_ClassificationTypeRS; }

        public IOutliningManagerService GetOutliningMngSvc() { return m_OutliningMngSvc; }

        public ITextMarkerProviderFactory GetTextMarkerPF() { return m_TextMarkerPF; }

        public IViewTagAggregatorFactoryService GetViewTagAggregatorFS() { return m_ViewTagAggregatorFS; }

        public IEditorFormatMapService GetEdFormatMapSvc() { return m_qEdFmtMapSvc; }

        #endregion


        #region private_methods

        /// <summary>
        /// Fills the cached fields in two phases: first the shell services from the package's
        /// service provider, then the editor services from the component model. Each query sits in
        /// its own try block, so one failing service does not stop the others. A query that throws
        /// leaves its field at its previous value, which is null on the first run.
        /// </summary>
        void RetrieveServices()
        {
            // retrieve some of the services using the V.S. package

            Package package = m_qPackage;

            // The guard makes repeat calls cheap once every service is present, and skips every
            // query when no package was supplied.
            if (!m_bServicesRetrieved && package != null)
            {
                // Package implements System.IServiceProvider, so this is an implicit reference
                // conversion, not a new lookup.
                IServiceProvider sp = package;

                // shell services
                try { m_srqLinkedUndoManager = (IVsLinkedUndoTransactionManager)sp.GetService(typeof(SVsLinkedUndoTransactionManager)); } catch (Exception) { }
                // A direct cast of a null result yields null without throwing. A result of the
                // wrong type throws InvalidCastException, which is caught, and the field then
                // keeps its prior value.
                try { m_srqDTE = (DTE)sp.GetService(typeof(DTE)); } catch (Exception) { }
                try { m_srqTextManager = (IVsTextManager)sp.GetService(typeof(VsTextManagerClass)); } catch (Exception) { }
                // The hidden-text manager is obtained by asking for the SVsTextManager service and
                // casting that object to IVsHiddenTextManager.
                try { m_srqHiddenTextManager = (IVsHiddenTextManager)sp.GetService(typeof(SVsTextManager)); } catch (Exception) { }

                try { m_srqDTE = (DTE)sp.GetService(typeof(DTE)); } catch (Exception) { }
                try { m_srqTextManager = (IVsTextManager)sp.GetService(typeof(VsTextManagerClass)); } catch (Exception) { }
                try { m_srqHiddenTextManager = (IVsHiddenTextManager)sp.GetService(typeof(SVsTextManager)); } catch (Exception) { }

                // V.S.2010
                try { m_srqLR2 = (ILocalRegistry2)sp.GetService(typeof(SLocalRegistry)); } catch (Exception) { }
                try { m_srqStatusBar = (IVsStatusbar)sp.GetService(typeof(SVsStatusbar)); } catch (Exception) { }
                try { m_srqOutputWindow = (IVsOutputWindow)sp.GetService(typeof(SVsOutputWindow)); } catch (Exception) { }
                try { m_srqCommandWindow = (IVsCommandWindow)sp.GetService(typeof(SVsCommandWindow)); } catch (Exception) { }

                try { m_srqFontAndColorStorage = (IVsFontAndColorStorage)sp.GetService(typeof(SVsFontAndColorStorage)); } catch (Exception) { }
                // The cast is to the concrete OleMenuCommandService. If the returned
                // IMenuCommandService is another implementation, the cast throws and the field
                // stays null.
                try { m_srqMenuCommandService = (OleMenuCommandService)sp.GetService(typeof(IMenuCommandService)); } catch (Exception) { }

                try { m_srqExtensionManager = (IVsExtensionManager)sp.GetService(typeof(SVsExtensionManager)); } catch (Exception) { }

                // Service locator: Only available at runtime

                IComponentModel qComponentModel = null;
                // GetGlobalService is a static lookup that does not go through m_qPackage, so this
                // step does not depend on the provider used above.
                try { qComponentModel = (IComponentModel)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SComponentModel)); } catch (Exception) { }

                // When the component model is unavailable, all nine editor-service fields stay
                // null. As a result m_bServicesRetrieved ends false, and GetFilePath,
                // GetWpfTextView and GetViewAdapter report failure.
                if (qComponentModel != null)
                {
                    // V.S.Text services
                    try { m_TextDocFctSvc = qComponentModel.GetService<ITextDocumentFactoryService>(); } catch (Exception) { }
                    try { m_TextDocFctSvc = qComponentModel.GetService<ITextDocumentFactoryService>(); } catch (Exception) { }
                    try { m_TextEdFactSvc = qComponentModel.GetService<ITextEditorFactoryService>(); } catch (Exception) { }

                    // This factory backs GetWpfTextView and GetViewAdapter; without it both return
                    // null.
                    try { m_EdAdaptersFctSvc = qComponentModel.GetService<IVsEditorAdaptersFactoryService>(); } catch (Exception){}
                    try { m_ContentTypeRS = qComponentModel.GetService<IContentTypeRegistryService>(); } catch (Exception){}
                    try { m_ClassificationTypeRS = qComponentModel.GetService<IClassificationTypeRegistryService>(); } catch (Exception){}
                    try { m_OutliningMngSvc = qComponentModel.GetService<IOutliningManagerService>(); } catch (Exception){}
                    try { m_TextMarkerPF = qComponentModel.GetService<ITextMarkerProviderFactory>(); } catch (Exception){}

                    try { m_ViewTagAggregatorFS = qComponentModel.GetService<IViewTagAggregatorFactoryService>(); } catch (Exception){}
                    // This is the last query. The assignment that follows sets the flag by
                    // checking all twenty fields, so a single null leaves it false.
                    try { m_qEdFmtMapSvc = qComponentModel.GetService<IEditorFormatMapService>(); } catch (Exception){}
                }
            }

            // set m_bServicesRetrieved to true if retrieval succeeded, so we don't waste time retrieving again
            m_bServicesRetrieved = (m_srqTextManager != null && m_srqHiddenTextManager != null && m_srqDTE != null  && m_srqLinkedUndoManager != null &&
                m_srqLR2 != null && m_srqStatusBar != null && m_srqOutputWindow != null && m_srqCommandWindow != null && m_srqFontAndColorStorage != null && m_srqMenuCommandService != null && m_srqExtensionManager != null &&
                m_TextDocFctSvc != null && m_TextEdFactSvc != null && m_EdAdaptersFctSvc != null && m_ContentTypeRS != null && m_ClassificationTypeRS != null && m_OutliningMngSvc != null &&
                m_TextMarkerPF != null && m_ViewTagAggregatorFS != null && m_qEdFmtMapSvc != null);
        }

        #endregion

    }
}
