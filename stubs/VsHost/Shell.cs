// Stand-in for Visual Studio's shell: the package's site (service provider) and the shell and editor
// services the program asks it for: activity log, output window, status bar, document windows
// (IVsUIShell), extension manager, task scheduler (for ThreadHelper), component model, text
// documents and editor adapters. Called members only; the others throw NotImplementedException.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Runtime.InteropServices;
using System.Text;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.ExtensionManager;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace VsHost
{
	public sealed class Shell : IOleServiceProvider, System.IServiceProvider, IVsActivityLog, IVsOutputWindow, IVsStatusbar,
		IVsUIShell, IVsExtensionManager, IVsTaskSchedulerService, IVsTaskSchedulerService2, IComponentModel,
		ITextDocumentFactoryService, IVsEditorAdaptersFactoryService, IClassificationTypeRegistryService
	{
		private readonly Dictionary<Guid, object> m_dServices = new Dictionary<Guid, object>();
		private readonly JoinableTaskContext m_qTaskContext;
		/// <summary>
		/// Entries are kept only in memory as "source: description", and the entry type is dropped,
		/// whereas Visual Studio's activity log writes each entry, with its type, to a log file.
		/// </summary>
		public readonly List<string> m_lLog = new List<string>();
		public readonly Dictionary<Guid, OutputPane> m_dPanes = new Dictionary<Guid, OutputPane>();
		public readonly List<CodeWindow> m_lWindows = new List<CodeWindow>();
		public string m_strStatusText;

		internal static Exception NI() { return new NotImplementedException(); }

		public Shell(TextManager qTextManager, Dte qDTE, JoinableTaskContext qTaskContext)
		{
			m_qTaskContext = qTaskContext;
			foreach (Type t in new[] { typeof(SVsActivityLog), typeof(SVsOutputWindow), typeof(SVsStatusbar), typeof(SVsUIShell),
				typeof(SVsExtensionManager), typeof(SVsTaskSchedulerService), typeof(SComponentModel) })
			{
				m_dServices[t.GUID] = this;
			}
			m_dServices[typeof(SVsTextManager).GUID] = qTextManager;
			m_dServices[typeof(VsTextManagerClass).GUID] = qTextManager;
			m_dServices[typeof(DTE).GUID] = qDTE;
		}

		// IServiceProvider (OLE): a service goes out as its IUnknown; unknown services are refused
		public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
		{
			object o;
			ppvObject = IntPtr.Zero;
			if (!m_dServices.TryGetValue(guidService, out o))
				return VSConstants.E_NOINTERFACE;
			// The requested riid is ignored and the caller always gets the object's IUnknown,
			// whereas the OLE IServiceProvider contract hands back the interface that riid names.
			ppvObject = Marshal.GetIUnknownForObject(o);
			return VSConstants.S_OK;
		}

		// IServiceProvider
		public object GetService(Type t)
		{
			object o;
			return m_dServices.TryGetValue(t.GUID, out o) ? o : null;
		}

		// IVsActivityLog
		public int LogEntry(uint uType, string strSource, string strDescription) { m_lLog.Add(strSource + ": " + strDescription); return VSConstants.S_OK; }
		public int LogEntryGuid(uint a, string b, string c, Guid d) { throw NI(); }
		public int LogEntryHr(uint a, string b, string c, int d) { throw NI(); }
		public int LogEntryGuidHr(uint a, string b, string c, Guid d, int e) { throw NI(); }
		public int LogEntryPath(uint a, string b, string c, string d) { throw NI(); }
		public int LogEntryGuidPath(uint a, string b, string c, Guid d, string e) { throw NI(); }
		public int LogEntryHrPath(uint a, string b, string c, int d, string e) { throw NI(); }
		public int LogEntryGuidHrPath(uint a, string b, string c, Guid d, int e, string f) { throw NI(); }

		// IVsOutputWindow
		public int GetPane(ref Guid g, out IVsOutputWindowPane qPane)
		{
			OutputPane p;
			m_dPanes.TryGetValue(g, out p);
			qPane = p;
			return (p != null) ? VSConstants.S_OK : VSConstants.E_FAIL;
		}
		/// <summary>
		/// The name and the visibility and clear flags are ignored and no pane is shown; Visual
		/// Studio creates a visible pane titled with that name.
		/// </summary>
		public int CreatePane(ref Guid g, string strName, int fInitVisible, int fClearWithSolution) { m_dPanes[g] = new OutputPane(); return VSConstants.S_OK; }
		public int DeletePane(ref Guid a) { throw NI(); }

		// IVsStatusbar
		public int SetText(string strText) { m_strStatusText = strText; return VSConstants.S_OK; }
		public int Clear() { throw NI(); }
		public int Progress(ref uint a, int b, string c, uint d, uint e) { throw NI(); }
		public int Animation(int a, ref object b) { throw NI(); }
		public int SetSelMode(ref object a) { throw NI(); }
		public int SetInsMode(ref object a) { throw NI(); }
		public int SetLineChar(ref object a, ref object b) { throw NI(); }
		public int SetXYWH(ref object a, ref object b, ref object c, ref object d) { throw NI(); }
		public int SetLineColChar(ref object a, ref object b, ref object c) { throw NI(); }
		public int IsCurrentUser(IVsStatusbarUser a, ref int b) { throw NI(); }
		public int SetColorText(string a, uint b, uint c) { throw NI(); }
		public int GetText(out string a) { throw NI(); }
		public int FreezeOutput(int a) { throw NI(); }
		public int IsFrozen(out int a) { throw NI(); }
		public int GetFreezeCount(out int a) { throw NI(); }

		// IVsUIShell
		public int GetDocumentWindowEnum(out IEnumWindowFrames qEnum) { qEnum = new FrameEnum(m_lWindows.ToArray()); return VSConstants.S_OK; }
		public int GetToolWindowEnum(out IEnumWindowFrames a) { throw NI(); }
		public int FindToolWindow(uint a, ref Guid b, out IVsWindowFrame c) { throw NI(); }
		public int CreateToolWindow(uint a, uint b, object c, ref Guid d, ref Guid e, ref Guid f, IOleServiceProvider g, string h, int[] i, out IVsWindowFrame j) { throw NI(); }
		public int CreateDocumentWindow(uint a, string b, IVsUIHierarchy c, uint d, IntPtr e, IntPtr f, ref Guid g, string h, ref Guid i, IOleServiceProvider j, string k, string l, int[] m, out IVsWindowFrame n) { throw NI(); }
		public int SetErrorInfo(int a, string b, uint c, string d, string e) { throw NI(); }
		public int ReportErrorInfo(int a) { throw NI(); }
		public int GetDialogOwnerHwnd(out IntPtr a) { throw NI(); }
		public int EnableModeless(int a) { throw NI(); }
		public int SaveDocDataToFile(VSSAVEFLAGS a, object b, string c, out string d, out int e) { throw NI(); }
		public int SetupToolbar(IntPtr a, IVsToolWindowToolbar b, out IVsToolWindowToolbarHost c) { throw NI(); }
		public int SetForegroundWindow() { throw NI(); }
		public int TranslateAcceleratorAsACmd(MSG[] a) { throw NI(); }
		public int UpdateCommandUI(int a) { throw NI(); }
		public int UpdateDocDataIsDirtyFeedback(uint a, int b) { throw NI(); }
		public int RefreshPropertyBrowser(int a) { throw NI(); }
		public int SetWaitCursor() { throw NI(); }
		public int PostExecCommand(ref Guid a, uint b, uint c, ref object d) { throw NI(); }
		public int ShowContextMenu(uint a, ref Guid b, int c, POINTS[] d, IOleCommandTarget e) { throw NI(); }
		public int ShowMessageBox(uint a, ref Guid b, string c, string d, string e, uint f, OLEMSGBUTTON g, OLEMSGDEFBUTTON h, OLEMSGICON i, int j, out int k) { throw NI(); }
		public int SetMRUComboText(ref Guid a, uint b, string c, int d) { throw NI(); }
		public int SetToolbarVisibleInFullScreen(Guid[] a, uint b, int c) { throw NI(); }
		public int FindToolWindowEx(uint a, ref Guid b, uint c, out IVsWindowFrame d) { throw NI(); }
		public int GetAppName(out string a) { throw NI(); }
		public int GetVSSysColor(VSSYSCOLOR a, out uint b) { throw NI(); }
		public int SetMRUComboTextW(Guid[] a, uint b, string c, int d) { throw NI(); }
		public int PostSetFocusMenuCommand(ref Guid a, uint b) { throw NI(); }
		public int GetCurrentBFNavigationItem(out IVsWindowFrame a, out string b, out object c) { throw NI(); }
		public int AddNewBFNavigationItem(IVsWindowFrame a, string b, object c, int d) { throw NI(); }
		public int OnModeChange(DBGMODE a) { throw NI(); }
		public int GetErrorInfo(out string a) { throw NI(); }
		public int GetOpenFileNameViaDlg(VSOPENFILENAMEW[] a) { throw NI(); }
		public int GetSaveFileNameViaDlg(VSSAVEFILENAMEW[] a) { throw NI(); }
		public int GetDirectoryViaBrowseDlg(VSBROWSEINFOW[] a) { throw NI(); }
		public int CenterDialogOnWindow(IntPtr a, IntPtr b) { throw NI(); }
		public int GetPreviousBFNavigationItem(out IVsWindowFrame a, out string b, out object c) { throw NI(); }
		public int GetNextBFNavigationItem(out IVsWindowFrame a, out string b, out object c) { throw NI(); }
		public int GetURLViaDlg(string a, string b, string c, out string d) { throw NI(); }
		public int RemoveAdjacentBFNavigationItem(RemoveBFDirection a) { throw NI(); }
		public int RemoveCurrentNavigationDupes(RemoveBFDirection a) { throw NI(); }

		// IVsExtensionManager: no extensions installed
		public IEnumerable<IInstalledExtension> GetEnabledExtensions() { return new IInstalledExtension[0]; }

		// IVsTaskSchedulerService(2): ThreadHelper's JoinableTaskContext
		public object GetAsyncTaskContext() { return m_qTaskContext; }
		public object GetTaskScheduler(uint a) { throw NI(); }
		public IVsTask CreateTask(uint a, IVsTaskBody b) { throw NI(); }
		public IVsTask CreateTaskEx(uint a, uint b, IVsTaskBody c, object d) { throw NI(); }
		public IVsTask ContinueWhenAllCompleted(uint a, uint b, IVsTask[] c, IVsTaskBody d) { throw NI(); }
		public IVsTask ContinueWhenAllCompletedEx(uint a, uint b, IVsTask[] c, uint d, IVsTaskBody e, object f) { throw NI(); }
		public IVsTaskCompletionSource CreateTaskCompletionSource() { throw NI(); }
		public IVsTaskCompletionSource CreateTaskCompletionSourceEx(uint a, object b) { throw NI(); }

		// IComponentModel: the editor services below are this object
		public T GetService<T>() where T : class { return this as T; }
		public ComposablePartCatalog GetCatalog(string a) { throw NI(); }
		public IEnumerable<T> GetExtensions<T>() where T : class { throw NI(); }
		public ComposablePartCatalog DefaultCatalog { get { throw NI(); } }
		public ExportProvider DefaultExportProvider { get { throw NI(); } }
		public ICompositionService DefaultCompositionService { get { throw NI(); } }

		// ITextDocumentFactoryService: a buffer read from a file is its own document
		public bool TryGetTextDocument(ITextBuffer qBuffer, out ITextDocument qDoc)
		{
			// Only this program's own TextBuffer with a file path counts, and the buffer itself is
			// handed back as its document; in Visual Studio the document is a separate object that
			// the buffer keeps in its properties.
			TextBuffer b = qBuffer as TextBuffer;
			qDoc = (b != null && b.FilePath != null) ? b : null;
			return qDoc != null;
		}
		public ITextDocument CreateAndLoadTextDocument(string a, IContentType b) { throw NI(); }
		public ITextDocument CreateAndLoadTextDocument(string a, IContentType b, Encoding c, out bool d) { throw NI(); }
		public ITextDocument CreateAndLoadTextDocument(string a, IContentType b, bool c, out bool d) { throw NI(); }
		public ITextDocument CreateTextDocument(ITextBuffer a, string b) { throw NI(); }
		public event EventHandler<TextDocumentEventArgs> TextDocumentCreated { add { throw NI(); } remove { throw NI(); } }
		public event EventHandler<TextDocumentEventArgs> TextDocumentDisposed { add { throw NI(); } remove { throw NI(); } }

		// IClassificationTypeRegistryService: the types the classifier asks for by name
		public IClassificationType GetClassificationType(string strType) { return new ClassificationType(strType); }
		public IClassificationType CreateClassificationType(string a, IEnumerable<IClassificationType> b) { throw NI(); }
		public IClassificationType CreateTransientClassificationType(IEnumerable<IClassificationType> a) { throw NI(); }
		public IClassificationType CreateTransientClassificationType(params IClassificationType[] a) { throw NI(); }
		public ILayeredClassificationType GetClassificationType(ClassificationLayer a, string b) { throw NI(); }
		public ILayeredClassificationType CreateClassificationType(ClassificationLayer a, string b, IEnumerable<IClassificationType> c) { throw NI(); }

		// IVsEditorAdaptersFactoryService: a view is its own adapter
		public IWpfTextView GetWpfTextView(IVsTextView qAdapter) { return qAdapter as IWpfTextView; }
		/// <summary>
		/// A view that is not itself an IVsTextView gives null here, whereas Visual Studio maps
		/// each editor view to its own separate adapter object.
		/// </summary>
		public IVsTextView GetViewAdapter(ITextView qView) { return qView as IVsTextView; }
		public IVsTextBuffer CreateVsTextBufferAdapter(IOleServiceProvider a) { throw NI(); }
		public IVsTextBuffer CreateVsTextBufferAdapter(IOleServiceProvider a, IContentType b) { throw NI(); }
		public IVsTextBuffer CreateVsTextBufferAdapterForSecondaryBuffer(IOleServiceProvider a, ITextBuffer b) { throw NI(); }
		public IVsTextView CreateVsTextViewAdapter(IOleServiceProvider a) { throw NI(); }
		public IVsTextView CreateVsTextViewAdapter(IOleServiceProvider a, ITextViewRoleSet b) { throw NI(); }
		public IVsCodeWindow CreateVsCodeWindowAdapter(IOleServiceProvider a) { throw NI(); }
		public IVsTextBufferCoordinator CreateVsTextBufferCoordinatorAdapter() { throw NI(); }
		public ITextBuffer GetDataBuffer(IVsTextBuffer a) { throw NI(); }
		public ITextBuffer GetDocumentBuffer(IVsTextBuffer a) { throw NI(); }
		public IWpfTextViewHost GetWpfTextViewHost(IVsTextView a) { throw NI(); }
		public void SetDataBuffer(IVsTextBuffer a, ITextBuffer b) { throw NI(); }
		public IVsTextBuffer GetBufferAdapter(ITextBuffer a) { throw NI(); }
	}

	// An output window pane: keeps the text written to it
	public sealed class OutputPane : IVsOutputWindowPane
	{
		public readonly StringBuilder m_qText = new StringBuilder();

		public int OutputString(string strText) { m_qText.Append(strText); return VSConstants.S_OK; }
		public int Activate() { throw Shell.NI(); }
		public int Hide() { throw Shell.NI(); }
		public int Clear() { throw Shell.NI(); }
		public int FlushToTaskList() { throw Shell.NI(); }
		public int OutputTaskItemString(string a, VSTASKPRIORITY b, VSTASKCATEGORY c, string d, int e, string f, uint g, string h) { throw Shell.NI(); }
		public int OutputTaskItemStringEx(string a, VSTASKPRIORITY b, VSTASKCATEGORY c, string d, int e, string f, uint g, string h, string i) { throw Shell.NI(); }
		public int GetName(ref string a) { throw Shell.NI(); }
		public int SetName(string a) { throw Shell.NI(); }
		public int OutputStringThreadSafe(string a) { throw Shell.NI(); }
	}

	// A document window: its frame's document view is a code window of one or two views of a buffer
	public sealed class CodeWindow : IVsWindowFrame, IVsCodeWindow
	{
		public View m_qPrimary;
		public View m_qSecondary;

		public int GetProperty(int nProp, out object o)
		{
			// Only VSFPROPID_DocView is answered; every other property gives E_NOTIMPL, whereas a
			// Visual Studio window frame answers many properties, such as its caption and document
			// moniker.
			o = (nProp == (int)__VSFPROPID.VSFPROPID_DocView) ? this : null;
			return (o != null) ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
		}
		public int GetPrimaryView(out IVsTextView v) { v = m_qPrimary; return VSConstants.S_OK; }
		public int GetSecondaryView(out IVsTextView v) { v = m_qSecondary; return (v != null) ? VSConstants.S_OK : VSConstants.E_FAIL; }
		public int Show() { throw Shell.NI(); }
		public int IsVisible() { throw Shell.NI(); }
		public int Hide() { throw Shell.NI(); }
		public int ShowNoActivate() { throw Shell.NI(); }
		public int CloseFrame(uint a) { throw Shell.NI(); }
		public int SetFramePos(VSSETFRAMEPOS a, ref Guid b, int c, int d, int e, int f) { throw Shell.NI(); }
		public int GetFramePos(VSSETFRAMEPOS[] a, out Guid b, out int c, out int d, out int e, out int f) { throw Shell.NI(); }
		public int SetProperty(int a, object b) { throw Shell.NI(); }
		public int GetGuidProperty(int a, out Guid b) { throw Shell.NI(); }
		public int SetGuidProperty(int a, ref Guid b) { throw Shell.NI(); }
		public int QueryViewInterface(ref Guid a, out IntPtr b) { throw Shell.NI(); }
		public int IsOnScreen(out int a) { throw Shell.NI(); }
		public int SetBuffer(IVsTextLines a) { throw Shell.NI(); }
		public int GetBuffer(out IVsTextLines a) { throw Shell.NI(); }
		public int SetViewClassID(ref Guid a) { throw Shell.NI(); }
		public int GetViewClassID(out Guid a) { throw Shell.NI(); }
		public int SetBaseEditorCaption(string[] a) { throw Shell.NI(); }
		public int GetEditorCaption(READONLYSTATUS a, out string b) { throw Shell.NI(); }
		public int Close() { throw Shell.NI(); }
		public int GetLastActiveView(out IVsTextView a) { throw Shell.NI(); }
	}

	public sealed class FrameEnum : IEnumWindowFrames
	{
		private readonly IVsWindowFrame[] m_aFrames;
		private int m_nNext;

		public FrameEnum(IVsWindowFrame[] aFrames) { m_aFrames = aFrames; }

		public int Next(uint celt, IVsWindowFrame[] rgelt, out uint pceltFetched)
		{
			pceltFetched = 0;
			while (pceltFetched < celt && m_nNext < m_aFrames.Length)
				rgelt[pceltFetched++] = m_aFrames[m_nNext++];
			return (pceltFetched == celt) ? VSConstants.S_OK : VSConstants.S_FALSE;
		}
		public int Skip(uint a) { throw Shell.NI(); }
		public int Reset() { throw Shell.NI(); }
		public int Clone(out IEnumWindowFrames a) { throw Shell.NI(); }
	}

	/// <summary>
	/// GetClassificationType makes a new instance for any name, even an unregistered one, whereas
	/// Visual Studio's registry returns one shared instance per registered name and null for a name
	/// that is not registered.
	/// </summary>
	public sealed class ClassificationType : IClassificationType
	{
		private readonly string m_strName;

		public ClassificationType(string strName) { m_strName = strName; }

		public string Classification { get { return m_strName; } }
		/// <summary>
		/// Only the type's own name matches here, because no base types are kept, whereas the
		/// editor's classification types also match the names of their base types.
		/// </summary>
		public bool IsOfType(string strType) { return strType == m_strName; }
		public IEnumerable<IClassificationType> BaseTypes { get { throw Shell.NI(); } }
	}
}
