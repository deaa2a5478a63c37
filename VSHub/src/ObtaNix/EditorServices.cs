/*
 * Looks up and caches Visual Studio shell services and editor services for a package, and hands
 * them out through getters. Every public method first calls GetServices. It asks the package,
 * acting as service provider, for the shell services, and asks the global component model for the
 * editor services. It repeats all lookups on each call until all twenty fields are non-null at
 * once, then never looks them up again. Until then a getter returns whatever the latest attempt
 * left in its field, which may be null. GetFilePath and the adapter methods use the cached
 * document-factory and adapter services to turn views and buffers into file paths or their other
 * view form.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.ExtensionManager;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;
using System.Windows;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.PlatformUI;


namespace ObtaNix {
  public class EditorServices {
    /// <summary>
    /// Doubles as the service provider for the shell lookups; when it is null GetServices fetches
    /// nothing and the retrieved flag stays false.
    /// </summary>
    private Package m_qPackage = null;
    private IVsLinkedUndoTransactionManager m_srqLinkedUndoManager = null;
    private DTE m_srqDTE = null;
    private IVsHiddenTextManager m_srqHiddenTextManager = null;
    private IVsTextManager m_srqTextManager = null;
    private ILocalRegistry2 m_srqLR2 = null;
    private IVsStatusbar m_srqStatusBar = null;
    private IVsOutputWindow m_srqOutputWindow = null;
    private IVsCommandWindow m_srqCommandWindow = null;
    private IVsFontAndColorStorage m_srqFontAndColorStorage = null;
    private OleMenuCommandService m_srqMenuCommandService = null;
    private IVsExtensionManager m_srqExtensionManager = null;
    private ITextDocumentFactoryService m_TextDocFctSvc = null;
    private ITextEditorFactoryService m_TextEdFactSvc = null;
    private IVsEditorAdaptersFactoryService m_EdAdaptersFctSvc = null;
    private IContentTypeRegistryService m_ContentTypeRS = null;
    private IClassificationTypeRegistryService m_ClassificationTypeRS = null;
    private IOutliningManagerService m_OutliningMngSvc = null;
    private ITextMarkerProviderFactory m_TextMarkerPF = null;
    private IViewTagAggregatorFactoryService m_ViewTagAggregatorFS = null;
    private IEditorFormatMapService m_qEdFmtMapSvc = null;
    /// <summary>
    /// Becomes true only once all twenty services were found in the same attempt; while false,
    /// every getter call triggers a full new round of lookups.
    /// </summary>
    private bool m_bServicesRetrieved = false;


    public EditorServices(Package qPackage) {
      m_qPackage = qPackage;
      // Lookups start here at construction; services that are not available yet are retried by
      // later getter calls.
      GetServices();
    }

    /*
     * Returns the package, which serves as the service provider.
     */
    public System.IServiceProvider  GetServiceProvider() {
      // Returned as given to the constructor, so it is null if the class was built with a null
      // package.
      return m_qPackage;
    }


    /*
     * GetFilePath
     * 
     * This method returns the path to the file associated with a text buffer.
     */
    [return:MarshalAs(UnmanagedType.U1)]
    public bool GetFilePath(ITextView text_view, ref string filepath) {
      // Returns false when the document factory service is missing or the buffer has no
      // ITextDocument; filepath is only written on success, so on false the caller keeps the
      // string it passed in.
      bool status;
      ITextBuffer  pTextBuffer;
      ITextDocumentFactoryService  pTextDFS;

      // text_view must be non-null because its buffer is read before any service check.
      pTextBuffer = text_view.TextBuffer;
      GetServices();
      pTextDFS =  m_TextDocFctSvc;
      if (pTextDFS == null) {
        status = false;
      }
      else {
        ITextDocument  text_document = null;

        // TryGetTextDocument fails for a buffer that has no document attached, which is reported
        // as false rather than thrown.
        if (!pTextDFS.TryGetTextDocument(pTextBuffer, out text_document)) {
          status = false;
        }
        else {
          filepath = text_document.FilePath;
          status = true;
        }
      }
      return  status;
    }


    /**
     * GetFilePath
     * 
     * This method returns the path to the file associated with a text buffer.
     */
    [return:MarshalAs(UnmanagedType.U1)]
    public bool  GetFilePath(ITextBuffer  text_buffer, ref string  filepath) {
      // Same result as the view overload but for a buffer directly, using early returns; filepath
      // again stays untouched on false.
      ITextDocumentFactoryService  dfs;

      GetServices();
      dfs = m_TextDocFctSvc;
      if (dfs == null)
        return  false;

      ITextDocument  text_document = null;
      if (!dfs.TryGetTextDocument(text_buffer, out text_document))
        return  false;

      filepath = text_document.FilePath;
      return  true;
    }


    /*
     * GetWpfTextView
     * 
     * Returns the ITextView instance that corresponds to the IVsTextView instance.
     */
    public IWpfTextView GetWpfTextView(Microsoft.VisualStudio.TextManager.Interop.IVsTextView viewAdapter) {
      // Yields null both when the adapters service is unavailable and when the adapter service
      // itself finds no WPF view for the given adapter.
      GetServices();
      IVsEditorAdaptersFactoryService adapters = m_EdAdaptersFctSvc;
      if (adapters == null)
        return null;

      IWpfTextView view = adapters.GetWpfTextView(viewAdapter);
      return view;

    }


    /*
     * GetViewAdapter
     */
    public Microsoft.VisualStudio.TextManager.Interop.IVsTextView GetViewAdapter(ITextView textView) {
      GetServices();
      IVsEditorAdaptersFactoryService adapters = m_EdAdaptersFctSvc;
      if (adapters == null)
        return null;

      // Inverse of GetWpfTextView: maps an editor view back to its IVsTextView adapter, or null
      // under the same conditions.
      return  adapters.GetViewAdapter(textView);

    }



    /*
     * GetHiddenTextManager
     * 
     * Returns the IVsHiddenTextManager instance found via the 
     * package's service provider.
     */
    public IVsHiddenTextManager GetHiddenTextManager() {
      GetServices();

      // May be null if the hidden text manager service was not found in the last lookup attempt;
      // the same applies to every getter below.
      return  m_srqHiddenTextManager;
    }


    /*
     * GetLinkedUndoManager
     */
    public IVsLinkedUndoTransactionManager GetLinkedUndoManager() {
      GetServices();

      return  m_srqLinkedUndoManager;
    }


    /*
     * GetDTE
     */
    public EnvDTE.DTE GetDTE() {
      GetServices();

      return  m_srqDTE;
    }


    public ILocalRegistry2 GetLocalRegistry2() {
      GetServices();

      return  m_srqLR2;
    }

    public IVsStatusbar GetVsStatusBar() {
      GetServices();

      return  m_srqStatusBar;
    }

    /*
     * GetVSOutputWindow
     */
    public IVsOutputWindow GetVSOutputWindow() {
      GetServices();

      return  m_srqOutputWindow;
    }

    public IVsCommandWindow GetVSCommandWindow() {
      GetServices();

      return  m_srqCommandWindow;
    }


    /*
     * GetTextManager
     * 
     * Returns the IVsTextManager instance found via the package's service provider.
     */
    public IVsTextManager  GetTextManager() {
      GetServices();

      return  m_srqTextManager;
    }
    

    public IVsFontAndColorStorage GetFontAndColorStorage() {
      GetServices();

      return  m_srqFontAndColorStorage;
    }

    public OleMenuCommandService GetMenuCommandService() {
      GetServices();

      return  m_srqMenuCommandService;
    }


    /*
     * GetExtensionManager
     * 
     * Returns a reference to the extension manager
     */
    public IVsExtensionManager GetExtensionManager() {
      GetServices();
      return  m_srqExtensionManager;
    }

    public ITextDocumentFactoryService GetTextDocFactorySvc() {
      GetServices();

      return  m_TextDocFctSvc;
    }


    public ITextEditorFactoryService GetTextEdFactorySvc() {
      GetServices();

      return  m_TextEdFactSvc;
    }


    public IVsEditorAdaptersFactoryService GetEdAdaptersFactorySvc() {
      GetServices();

      return  m_EdAdaptersFctSvc;
    }


    public IContentTypeRegistryService GetContentTypeRegSvc() {
      GetServices();

      return  m_ContentTypeRS;

    }

    public IClassificationTypeRegistryService GetClassificationTypeRegSvc() {
      GetServices();

      return  m_ClassificationTypeRS;

    }


    public IOutliningManagerService GetOutliningMngSvc() {
      GetServices();
      return  m_OutliningMngSvc;
    }


    public ITextMarkerProviderFactory GetTextMarkerPF() {
      GetServices();
      return  m_TextMarkerPF;
    }


    public IViewTagAggregatorFactoryService GetViewTagAggregatorFS() {
      GetServices();
      return  m_ViewTagAggregatorFS;
    }


    public IEditorFormatMapService  GetEdFormatMapSvc() {
      GetServices();
      return  m_qEdFmtMapSvc;
    }



    /*
     * GetServices
     * 
     * Gets the services that the package uses.
     */
    private void GetServices() {
      if (!m_bServicesRetrieved) {
        if (m_qPackage != null) {
          // Each shell service is requested by its service type and cast to the interface the
          // field holds; a null result casts to null, while a service object of another type would
          // throw InvalidCastException.
          IServiceProvider  pServiceProvider = m_qPackage;

          m_srqLinkedUndoManager = (IVsLinkedUndoTransactionManager)
                                     pServiceProvider.GetService(typeof(SVsLinkedUndoTransactionManager)
                                                                     );

          m_srqDTE = (DTE)pServiceProvider.GetService(typeof(DTE));

          // The text manager and the hidden text manager are requested under two different keys,
          // VsTextManagerClass and SVsTextManager, and each result is cast to its own interface.
          m_srqTextManager = (IVsTextManager)
                                  pServiceProvider.GetService(typeof(VsTextManagerClass));

          m_srqHiddenTextManager = (IVsHiddenTextManager)
                                     pServiceProvider.GetService(typeof(SVsTextManager));

          m_srqLR2 = (ILocalRegistry2)
                       pServiceProvider.GetService(typeof(SLocalRegistry));

          m_srqStatusBar = (IVsStatusbar)
                             pServiceProvider.GetService(typeof(SVsStatusbar));

          m_srqOutputWindow = (IVsOutputWindow)
                                pServiceProvider.GetService(typeof(SVsOutputWindow));

          m_srqCommandWindow = (IVsCommandWindow)
                                  pServiceProvider.GetService(typeof(SVsCommandWindow));

          m_srqFontAndColorStorage = (IVsFontAndColorStorage)
                                       pServiceProvider.GetService(typeof(SVsFontAndColorStorage));

          // Requested through the IMenuCommandService key but cast to the concrete
          // OleMenuCommandService class, so the field needs the service object to be that class.
          m_srqMenuCommandService = (OleMenuCommandService)
                                      pServiceProvider.GetService(typeof(IMenuCommandService));

          m_srqExtensionManager = (IVsExtensionManager)
                                      pServiceProvider.GetService(typeof(SVsExtensionManager));

          // Editor services come from the global SComponentModel service rather than from the
          // package; if it is unavailable, the nine editor fields keep whatever earlier attempts
          // stored.
          IComponentModel  xl_compmod = (IComponentModel)Package.GetGlobalService(typeof(SComponentModel));
          if (xl_compmod != null) {
            // Each GetService call resolves one editor component from the component model and
            // stores it in its field.
            m_TextDocFctSvc = xl_compmod.GetService<ITextDocumentFactoryService>();

            m_TextEdFactSvc = xl_compmod.GetService<ITextEditorFactoryService>();

            m_EdAdaptersFctSvc = xl_compmod.GetService<IVsEditorAdaptersFactoryService>();

            m_ContentTypeRS = xl_compmod.GetService<Microsoft.VisualStudio.Utilities.IContentTypeRegistryService>();

            m_ClassificationTypeRS = xl_compmod.GetService<Microsoft.VisualStudio.Text.Classification.IClassificationTypeRegistryService>();

            m_OutliningMngSvc = xl_compmod.GetService<Microsoft.VisualStudio.Text.Outlining.IOutliningManagerService>();

            m_TextMarkerPF = xl_compmod.GetService<Microsoft.VisualStudio.Text.Adornments.ITextMarkerProviderFactory>();

            m_ViewTagAggregatorFS = xl_compmod.GetService<Microsoft.VisualStudio.Text.Tagging.IViewTagAggregatorFactoryService>();

            m_qEdFmtMapSvc = xl_compmod.GetService<IEditorFormatMapService>();
          }
        }


        // All fields are reassigned on each attempt, so a shell service found earlier can be
        // overwritten by a null lookup. For example, if only the extension manager is missing, the
        // flag stays false and each getter call repeats all twenty lookups.
        m_bServicesRetrieved = (m_srqTextManager != null) && (m_srqHiddenTextManager != null) &&
                                      (m_srqDTE != null) && (m_srqLinkedUndoManager != null) &&
                                       (m_srqLR2 != null) && (m_srqStatusBar != null) &&
                                   (m_srqOutputWindow != null) && (m_srqCommandWindow != null) &&
                               (m_srqFontAndColorStorage != null) && (m_srqMenuCommandService != null) &&
                                   (m_srqExtensionManager != null) && (m_TextDocFctSvc != null) &&
                                    (m_TextEdFactSvc != null) && (m_EdAdaptersFctSvc != null) &&
                                    (m_ContentTypeRS != null) && (m_ClassificationTypeRS != null) &&
                                   (m_OutliningMngSvc != null) && (m_TextMarkerPF != null) &&
                                (m_ViewTagAggregatorFS != null) && (m_qEdFmtMapSvc != null);

      }
    }

  }
}
