/*
 * Tracks the editor's text views for a vi emulation layer. Views reported by the text manager are
 * wrapped in Interceptor objects, and all views on one text buffer share a single Listener. When a
 * view is unregistered, its interceptor moves to a stale list and is disposed by
 * CheckAndRemoveStale once it is not processing a key; a listener that no interceptor still
 * references is disposed at the same time. The class also holds pointers to the shared ViCore and
 * clipboard state and mirrors preference changes into ViEmuGlobals and ViCore options. After a
 * view is created it shows license or welcome dialogs from a timer, and it writes to an output
 * pane and an optional trace log.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ExtensionManager;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using garvetia;
using VTUIHelper;
namespace ObtaNix
{
	public sealed partial class Hub : IVsTextManagerEvents, IDisposable
    {
		/// <summary>
		/// Set when text manager events were advised; StartUp reports failure when it is still
		/// false after registration.
		/// </summary>
		private bool m_bTextMgrEventsAdvised;
		private uint m_iTextManagerEventsCookie;
		private readonly List<IWpfTextView> m_lViews;
		/// <summary>
		/// Live interceptors, one per intercepted view; all lookups by view, buffer or file search
		/// only this list.
		/// </summary>
		private readonly List<Interceptor> m_lInterceptors;
		/// <summary>
		/// Interceptors of unregistered views waiting to be disposed; they stay here while
		/// IsProcessingKey is true.
		/// </summary>
		private readonly List<Interceptor> m_lStaleInterceptors;
		/// <summary>
		/// One listener per IVsTextLines, shared by every interceptor on that buffer.
		/// </summary>
		private readonly List<Listener> m_lListeners;
		/// <summary>
		/// Content types whose views InterceptView skips; IsOfType also matches types derived from
		/// these.
		/// </summary>
		private readonly List<string> m_RejectedContentTypes;
		/// <summary>
		/// While true, each created view restarts the welcome timer; ShowWelcomeDialogs clears it.
		/// </summary>
		private bool m_bPendingWelcomeDialog;
		private string m_strInstallationPath;
		/// <summary>
		/// Shared instance used by Get, GetActiveInterceptor and the mode-change methods.
		/// </summary>
		private static Hub s_qHub = null;
		private EditorServices m_qEditorServices;
		private unsafe ViCore* m_pViCore;
		private unsafe Clipboards* m_pClipboards;
		private unsafe DotNetSysClipboard* m_pNetSysClipboard;
		private FileStream m_TraceLog;
		private TextWriterTraceListener m_TraceListener;
		/// <summary>
		/// Gates OnUserPreferencesChanged; toggled by EnableUserPreferencesChangedHandling and
		/// DisableUserPreferencesChangedHandling.
		/// </summary>
		private bool m_handle_upc;
		private bool m_had_viemurc_error;
		private DispatcherTimer m_qShowWelcomeTimer;
		/// <summary>
		/// Used with m_strDelayedCommand by OnTimeoutDelayExecCommand, which stops it on its first
		/// tick, so it fires once per start.
		/// </summary>
		private System.Windows.Forms.Timer m_TimerDelayExecCommand;
		private string m_strDelayedCommand;
		private CommandEvents m_qCmdEventsCancel;
		private bool m_bExecutingOwnDTECommand;
		/// <summary>
		/// Returns the instance held in s_qHub, constructing a Hub first when that field is null.
		/// </summary>
		public static Hub Get()
		{
			if (s_qHub == null)
			{
				new Hub();
			}
			return s_qHub;
        }
		/// <summary>
		/// Editor services are created before any step that queries them, such as TraceDTECommands
		/// reading the DTE. The rejected content type list is reset here, so repeated calls do not
		/// add duplicates. The method returns 0, or a failing HRESULT when text manager events
		/// could not be advised; the other steps run either way.
		/// </summary>
		public int StartUp(Package qPackage)
		{
			if (s_qHub == null)
			{
				new Hub();
			}
			s_qHub.m_qEditorServices = new EditorServices(qPackage);
			m_strInstallationPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			RegisterTextManagerEvents();
			// Types of buffer we will not attempt to process
			m_RejectedContentTypes.Clear();
			m_RejectedContentTypes.Add("PowerConsole");
			TryDetectThirdPartyExtensions();
			CheckVAssistSuggestionsActiveAtStartup();
			RegisterBeforeExecute_Cancel();
			TraceDTECommands();
			GrabResharperCommands();
			SourceConfigFile();
			// Signal success
			if (!m_bTextMgrEventsAdvised)
			{
				return unchecked((int)0x80004005);
			}
			return 0;
		}
		/// <summary>
		/// Every interceptor, live or stale, gets AboutToDestroy before the lists are cleared.
		/// Listeners are only dropped from their list here.
		/// </summary>
		public int Finish()
		{
			UnregisterTextManagerEvents();
			foreach (Interceptor qInterceptor in m_lInterceptors)
			{
				qInterceptor.AboutToDestroy();
			}
			m_lInterceptors.Clear();
			foreach (Interceptor qInterceptor in m_lStaleInterceptors)
			{
				qInterceptor.AboutToDestroy();
			}
			m_lStaleInterceptors.Clear();
			m_lListeners.Clear();
			return 0;
		}
        public bool IsViEmuEnabled()
        {
            return ViEmuGlobals.ViEmuEnabled;
        }
		/// <summary>
		/// Only the first matching dialog is shown, in this priority: support expired, wrong
		/// license, trial expired, trial about to expire, then welcome. For example, when
		/// ShowTrialExpired and ShowWelcome are both set, only TrialExpired appears, and both flags
		/// are then cleared.
		/// </summary>
		public void ShowWelcomeDialogs()
		{
			if (m_bPendingWelcomeDialog)
			{
				System.Windows.Window qWelcomeWindow = null;
                if (ViEmuGlobals.ShowSupportExpired)
                {
                    qWelcomeWindow = new SupportExpired();
                }
                else if (ViEmuGlobals.ShowWrongLicense)
                {
                    qWelcomeWindow = new WrongLicense();
                }
                else if (ViEmuGlobals.ShowTrialExpired)
                {
                    qWelcomeWindow = new TrialExpired();
                }
                else if (ViEmuGlobals.ShowTrialAboutToExpire)
                {
                    qWelcomeWindow = new TrialAboutToExpire();
                }
                else if (ViEmuGlobals.ShowWelcome)
                {
                    if (ViEmuGlobals.HasLicense)
                    {
                        qWelcomeWindow = new WelcomeWithLicense();
                    }
                    else
                    {
                        qWelcomeWindow = new Welcome();
                    }
                }
                // Every show flag is cleared once any dialog is chosen, so no second dialog
                // appears on a later call.
                if (qWelcomeWindow != null)
				{
                    ViEmuGlobals.ShowTrialAboutToExpire = false;
                    ViEmuGlobals.ShowTrialExpired = false;
                    ViEmuGlobals.ShowWelcome = false;
                    ViEmuGlobals.ShowSupportExpired = false;
                    ViEmuGlobals.ShowWrongLicense = false;
					// Set the main window as parent window
					System.Windows.Window qMainAppWindow = System.Windows.Application.Current.MainWindow;
					// ShowDialog is modal, so the code below runs only after the user closes the
					// dialog.
					qWelcomeWindow.Owner = qMainAppWindow;
					// Show welcome dialog
					qWelcomeWindow.ShowDialog();
				}
				// Prevent further calls to this
				m_bPendingWelcomeDialog = false;
				// If 'Set Visual Studio 2010 Keybindings' is pending, invoke the command
				if (ViEmuGlobals.ViEmuEnabled && ViEmuGlobals.PendingSetKeybindings)
				{
					MenuCommandService qCmdSvc = m_qEditorServices.GetMenuCommandService();
					if (qCmdSvc != null)
					{
						// The command is looked up in the package's menu command service; when
						// either the service or the command is missing, the pending flag is left
						// as it is.
						CommandID rCmdID = new CommandID(ViEmuGuids.guidViEmuTenCmdSet, 2001);
						MenuCommand qCmd = qCmdSvc.FindCommand(rCmdID);
						if (qCmd != null)
						{
							qCmd.Invoke();
						}
					}
				}
			}
		}

		#region IVsTextManagerEvents
		public void OnRegisterMarkerType(int iMarkerType)
		{
		}
		public void OnRegisterView(IVsTextView pView)
		{
			try
			{
				InterceptView(pView);
			}
			catch (Exception qE)
			{
				ExceptionHandling.HandleException(qE);
			}
		}
		public void OnUnregisterView(IVsTextView pView)
		{
			try
			{
				UninterceptView(pView);
			}
			catch (Exception qE)
			{
				ExceptionHandling.HandleException(qE);
			}
		}
		/// <summary>
		/// Runs only while m_handle_upc is set. When view preferences are passed, only the first
		/// element is read, and its whitespace flag becomes ViCore's list option (nonzero gives
		/// true).
		/// </summary>
		public unsafe void OnUserPreferencesChanged(VIEWPREFERENCES[] pViewPrefs, FRAMEPREFERENCES[] pFramePrefs, LANGPREFERENCES[] pLangPrefs, FONTCOLORPREFERENCES[] pColorPrefs)
		{
			try
			{
				if (m_handle_upc)
				{
					// Notifies interceptors
					foreach (Interceptor qInterceptor in m_lInterceptors)
					{
						qInterceptor.OnUserPreferencesChanged();
					}
					// Update wrapped options
					if (pViewPrefs != null)
					{
						m_pViCore->opt_list = (pViewPrefs[0].fVisibleWhitespace == 0 ? false : true);
					}
				}
			}
			catch (Exception qE)
			{
				ExceptionHandling.HandleException(qE);
			}
		}
		#endregion
		#region Language service callbacks
		public bool IsPendingSetKeybindings()
		{
			return ViEmuGlobals.PendingSetKeybindings;
        }
        /// <summary>
        /// Updates the in-memory flag and persists it through WritePreference.
        /// </summary>
        public void SetPendingSetKeybindings(bool bSet)
        {
            ViEmuGlobals.PendingSetKeybindings = bSet;
            ViEmuGlobals.WritePreference(Preference.PENDING_SET_VS2010_KEYBINDINGS, bSet);
        }
        public void TextViewCreated(IWpfTextView qTextView)
		{
			try
			{
				// Each view created while the dialog is pending starts the two seconds again; the
				// timer of an earlier view is stopped first, so only one is ever running.
				if (m_bPendingWelcomeDialog)
				{
					// Display the Welcome dialog if needed
					if (m_qShowWelcomeTimer != null)
						m_qShowWelcomeTimer.Stop();
					m_qShowWelcomeTimer = new DispatcherTimer();
					m_qShowWelcomeTimer.Tick += new EventHandler(OnShowWelcomeTimer);
					TimeSpan qTs = TimeSpan.FromSeconds(2.0);
					m_qShowWelcomeTimer.Interval = qTs;
					m_qShowWelcomeTimer.Start();
				}
			}
			catch (Exception qE)
			{
				ExceptionHandling.HandleException(qE);
			}
		}
        /// <summary>
        /// Several views can share one buffer; this returns the first live interceptor in list
        /// order whose view uses it.
        /// </summary>
        public Interceptor FindInterceptor(Microsoft.VisualStudio.Text.ITextBuffer qBuffer)
        {
            foreach (Interceptor qInterceptor in m_lInterceptors)
            {
                IWpfTextView qView = qInterceptor.GetView();
                if (qView != null && qView.TextBuffer == qBuffer)
                {
                    return qInterceptor;
                }
            }
            return null;
        }
        /// <summary>
        /// Matching ignores case. The file name from the interceptor's BufAccess is preferred; when
        /// that is absent, the path comes from the editor services, and a false result from
        /// GetFilePath skips that interceptor.
        /// </summary>
        public unsafe Interceptor FindInterceptor(string strFileName)
        {
            foreach (Interceptor qInterceptor in m_lInterceptors)
            {
                if (qInterceptor.GetBufAccess() != null && qInterceptor.GetBufAccess().GetFileName() != null)
                {
                    string strInterceptedFile = new string(qInterceptor.GetBufAccess().GetFileName());
                    if (String.Compare(strFileName, strInterceptedFile, true) == 0)
                    {
                        return qInterceptor;
                    }
                }
                else
                {
                    string strInterceptedFile = "";
                    if (m_qEditorServices.GetFilePath(qInterceptor.GetView(), ref strInterceptedFile) && String.Compare(strFileName, strInterceptedFile, true) == 0)
                    {
                        return qInterceptor;
                    }
                }
            }
            return null;
        }
		/// <summary>
		/// Matches by reference to the view adapter, among live interceptors only.
		/// </summary>
		public Interceptor FindInterceptor(IVsTextView qViewAdapter)
		{
			foreach (Interceptor qInterceptor in m_lInterceptors)
			{
				if (qInterceptor.GetViewAdapter() == qViewAdapter)
				{
					return qInterceptor;
				}
			}
			return null;
		}
		public Interceptor FindInterceptor(IWpfTextView qTextView)
		{
			foreach (Interceptor qInterceptor in m_lInterceptors)
			{
				if (qInterceptor.GetView() == qTextView)
				{
					return qInterceptor;
				}
			}
			return null;
		}
		/// <summary>
		/// Matches by reference; InterceptView relies on this to reuse one listener per buffer.
		/// </summary>
		public Listener FindListener(IVsTextLines qLines)
		{
			foreach (Listener qListener in m_lListeners)
			{
				if (qListener.GetLines() == qLines)
				{
					return qListener;
				}
			}
			return null;
		}
		/// <summary>
		/// Asks the text manager for the active view and returns its live interceptor; returns null
		/// when that call fails or the active view was never intercepted.
		/// </summary>
		public Interceptor GetActiveInterceptor()
		{
			if (s_qHub == null)
			{
				new Hub();
			}
            IVsTextView qActiveView = null;
            if (ErrorHandler.Succeeded(s_qHub.m_qEditorServices.GetTextManager().GetActiveView(1, null, out qActiveView)))
			{
				if (s_qHub == null)
				{
					new Hub();
				}
				return s_qHub.FindInterceptor(qActiveView);
			}
			else
			{
				return null;
			}
        }
		#endregion
		#region Public methods
		public void InitEditorServices(Package qPackage)
		{
			m_qEditorServices = new EditorServices(qPackage);
		}
		public EditorServices GetEditorServices()
		{
			return m_qEditorServices;
		}
		public string GetInstallationFolder()
		{
			return m_strInstallationPath;
		}
		/// <summary>
		/// Both overloads delegate with false as the second argument, while the delayed-command
		/// timer passes true.
		/// </summary>
		public unsafe int ExecuteDTECommand(char* pszCommand)
		{
			return ExecuteDTECommand(new string(pszCommand), false);
		}
		public int ExecuteDTECommand(string strCommand)
		{
			return ExecuteDTECommand(strCommand, false);
		}
		public bool IsExecutingOwnDTECommand()
		{
			return m_bExecutingOwnDTECommand;
		}
		public void ForceUpdateUI()
		{
		}
		public unsafe ViCore* GetViCore()
		{
			return m_pViCore;
		}
		public unsafe Clipboards* GetClipboards()
		{
			return m_pClipboards;
		}
		/// <summary>
		/// Does nothing when already in insert mode. Otherwise it switches ViCore's mode and then
		/// updates the caret shape of the active view to match the new mode.
		/// </summary>
		public unsafe void EnterInsertMode()
		{
			ViCore* pViCore = m_pViCore;
			if (pViCore->Mode != ViMode.Insert)
			{
				ViEmuGlobals.EnterInsertMode(pViCore, false);
                Interceptor qInterceptor = GetActiveInterceptor();
				if (qInterceptor != null)
				{
					BufAccess qAccess = qInterceptor.GetBufAccess();
					if (s_qHub == null)
					{
						new Hub();
					}
					Hub qHub = s_qHub;
					qAccess.SetCaretType(ViEmuGlobals.GetCaretShapeForMode(qHub.m_pViCore));
				}
			}
		}
		/// <summary>
		/// Sets the mode field directly before resetting the movement state, then updates the
		/// active view's caret the same way EnterInsertMode does.
		/// </summary>
		public unsafe void EnterNormalMode()
		{
			ViCore* pViCore = m_pViCore;
			if (pViCore->Mode != ViMode.Normal)
			{
				pViCore->Mode = ViMode.Normal;
				ViEmuGlobals.EnterNormalModeMoves(&pViCore->viMoves, false);
                Interceptor qInterceptor = GetActiveInterceptor();
				if (qInterceptor != null)
				{
					BufAccess qAccess = qInterceptor.GetBufAccess();
					if (s_qHub == null)
					{
						new Hub();
					}
					Hub qHub = s_qHub;
					qAccess.SetCaretType(ViEmuGlobals.GetCaretShapeForMode(qHub.m_pViCore));
				}
			}
		}
		public unsafe ViMode GetViMode()
		{
			return m_pViCore->Mode;
		}
		public void EnableUserPreferencesChangedHandling()
		{
			m_handle_upc = true;
		}
		public void DisableUserPreferencesChangedHandling()
		{
			m_handle_upc = false;
		}
		/// <summary>
		/// Finds the output pane by its GUID and creates it, visible, when it is missing. Text is
		/// written only when a pane was obtained; activate_output then brings the Output window
		/// forward with the View.Output command.
		/// </summary>
		public void OutputString(string text, bool activate_output)
		{
			IVsOutputWindow qVSOutputWindow = m_qEditorServices.GetVSOutputWindow();
			if (qVSOutputWindow != null)
			{
				IVsOutputWindowPane qPane = null;
				if (ErrorHandler.Failed(qVSOutputWindow.GetPane(ref ViEmuGuids.guidViEmuOutputPane, out qPane)))
				{
					if (ErrorHandler.Succeeded(qVSOutputWindow.CreatePane(ref ViEmuGuids.guidViEmuOutputPane, "ViEmu", Convert.ToInt32(true), Convert.ToInt32(false))))
					{
						qVSOutputWindow.GetPane(ref ViEmuGuids.guidViEmuOutputPane, out qPane);
					}
				}
				if (qPane != null)
				{
					qPane.OutputString(text);
					if (activate_output)
					{
						ExecuteDTECommand("View.Output", false);
					}
				}
			}
		}
		public void OutputString(ViString s)
		{
			OutputString(s, true);
		}
		/// <summary>
		/// Returns false when ActivateLog never opened a log. Each line is flushed at once, so the
		/// file stays current if the process ends.
		/// </summary>
		public bool WriteToLog(string strLine)
		{
			if (m_TraceListener == null)
			{
				return false;
			}
			m_TraceListener.WriteLine(strLine);
			m_TraceListener.Flush();
			return true;
		}
		public int GetIncSearchMarkerID()
		{
			return 0;
		}
		/// <summary>
		/// Queries the COM object for the interface whose IID is objType's GUID. On success (0) the
		/// typed wrapper is stored and the reference added by the query is released, because the
		/// wrapper holds its own. On failure objRet is left unchanged and the HRESULT is returned.
		/// </summary>
		public int QueryInterface(IntPtr pUnknown, Type objType, ref object objRet)
		{
			IntPtr qItfPtr = new IntPtr();
			Guid rIID = objType.GUID;
			int iRes = Marshal.QueryInterface(pUnknown, ref rIID, out qItfPtr);
			if (iRes == 0)
			{
				// Success
				objRet = Marshal.GetTypedObjectForIUnknown(qItfPtr, objType);
				Marshal.Release(qItfPtr);
			}
			return iRes;
		}
		public int QueryInterface(object queriedObject, Type objType, ref object objRet)
		{
            // GetIUnknownForObject adds a reference, which is released at the end whether or not
            // the query succeeds.
            IntPtr qUnknownPtr = Marshal.GetIUnknownForObject(queriedObject);
            IntPtr qItfPtr = new IntPtr();
			Guid rIID = objType.GUID;
			int iRes = Marshal.QueryInterface(qUnknownPtr, ref rIID, out qItfPtr);
			if (iRes == 0)
			{
				// Success
				objRet = Marshal.GetTypedObjectForIUnknown(qItfPtr, objType);
				Marshal.Release(qItfPtr);
			}
			Marshal.Release(qUnknownPtr);
			return iRes;
		}
		/// <summary>
		/// Copies a changed preference into ViEmuGlobals, into ViCore options, or both; NFA_NOMSG
		/// and any preference not listed are ignored.
		/// </summary>
		public unsafe void NotifyJustChangedPref(Preference p, bool b)
		{
			switch (p)
			{
				case Preference.VIEMU_ENABLE:
					EnableViEmu(b);
					break;
				case Preference.VERBOSE_MODE:
					ViEmuGlobals.VerboseMode = b;
					break;
				case Preference.CLIPBOARD_INTEROP:
					ViEmuGlobals.ClipboardInterop = b;
					// The clipboard state must also follow the new value, not just the global
					// flag.
					m_pClipboards->SyncShouldWrite = b;
					break;
				case Preference.VIRTUAL_EDIT_MODE:
					ViEmuGlobals.VirtualEditMode = b;
					break;
				case Preference.NFA:
					ViEmuGlobals.Nfa = b;
					break;
				case Preference.NFA_NOMSG:
					break;
				case Preference.READ_MODE:
					ViEmuGlobals.ReadMode = b;
					break;
				case Preference.WRITE_MODE:
					ViEmuGlobals.WriteMode = b;
					// Write mode also drives ViCore's visual bell option.
					m_pViCore->opt_visualbell = b;
					break;
				case Preference.COMPANION_MODE:
					ViEmuGlobals.CompanionMode = b;
					break;
				case Preference.DOUBLE_ESCAPE_MODE:
					ViEmuGlobals.DoubleEscapeMode = b;
					break;
				case Preference.AUTO_INDENT:
					m_pViCore->opt_autoindent = b;
					break;
				case Preference.AUTO_INDENT2:
					m_pViCore->opt_autoindent2 = b;
					break;
				case Preference.EXPAND_TAB:
					m_pViCore->opt_expandtab = b;
					break;
				case Preference.SMART_INDENT:
					m_pViCore->opt_smartindent = b;
					break;
			}
		}
		public bool GetPreference(Preference p)
		{
			return ViEmuGlobals.GetPreference(p);
		}
		public void WritePreference(Preference p, bool b)
		{
			ViEmuGlobals.WritePreference(p, b);
		}
		#endregion
		#region Private methods
		/// <summary>
		/// Turns the vi caret on for every live interceptor that has buffer access;
		/// HandleDeactivation turns it off the same way.
		/// </summary>
		private void HandleActivation()
		{
			foreach (Interceptor qInterceptor in m_lInterceptors)
			{
				if (qInterceptor.GetBufAccess() != null)
				{
					qInterceptor.GetBufAccess().EnableViEmuCaret(true);
				}
			}
		}
		private void HandleDeactivation()
		{
			foreach (Interceptor qInterceptor in m_lInterceptors)
			{
				if (qInterceptor.GetBufAccess() != null)
				{
					qInterceptor.GetBufAccess().EnableViEmuCaret(false);
				}
			}
		}
		/// <summary>
		/// Runs only while interception is enabled. The view is skipped when its content type is
		/// rejected, when any lookup throws, or when it has no buffer; those early returns also
		/// skip the stale cleanup at the end. A new interceptor is linked both ways to the buffer's
		/// existing listener, or to a new one, so two views on one file share one listener.
		/// </summary>
		private void InterceptView(IVsTextView qView)
		{
			string strFilePath = null;
			IVsTextLines qTextLines = null;
			if (ViEmuGlobals.InterceptionEnabled)
			{
				try
				{
					// Fetch cached file path
					IWpfTextView qTextView = m_qEditorServices.GetWpfTextView(qView);
					Get().m_qEditorServices.GetFilePath(qTextView, ref strFilePath);
					// To intercept or not to intercept... check content type
					Microsoft.VisualStudio.Utilities.IContentType qContentType = qTextView.TextBuffer.ContentType;
					bool bIsRejectedType = false;
					foreach (string strContentType in m_RejectedContentTypes)
					{
						if (qContentType.IsOfType(strContentType))
						{
							bIsRejectedType = true;
							break;
						}
					}
					if (bIsRejectedType)
					{
						return;
					}
				}
				catch (Exception)
				{
					return;
				}
				// Create an interceptor
				qView.GetBuffer(out qTextLines);
				if (qTextLines == null)
				{
					return;
				}
				Interceptor qInterceptor = new Interceptor(qView);
				m_lInterceptors.Add(qInterceptor);
				// Create a listener if no listener for qTextLines has been instantiated already
				if (qTextLines != null)
				{
					Listener qListener = FindListener(qTextLines);
					if (qListener == null)
					{
						qListener = new Listener(qTextLines);
						m_lListeners.Add(qListener);
					}
					// Tie interceptor and listener together
					qInterceptor.SetListener(qListener);
					qListener.RegisterInterceptor(qInterceptor);
				}
			}
			CheckAndRemoveStale();
		}
		/// <summary>
		/// The interceptor is not disposed here because it may still be handling a key; it is
		/// detached from its listener, moved to the stale list and marked stale, and
		/// CheckAndRemoveStale disposes it when it can.
		/// </summary>
		private void UninterceptView(IVsTextView qView)
		{
			Interceptor qInterceptor = null;
			foreach (Interceptor qI in m_lInterceptors)
			{
				if (qI.GetViewAdapter() == qView)
				{
					qInterceptor = qI;
					break;
				}
			}
			// Set stale, unregister
			if (qInterceptor != null)
			{
				qInterceptor.GetListener().UnregisterInterceptor(qInterceptor);
				m_lInterceptors.Remove(qInterceptor);
				m_lStaleInterceptors.Add(qInterceptor);
				qInterceptor.SetStale();
			}
			CheckAndRemoveStale();
		}
		/// <summary>
		/// Stale interceptors not handling a key are collected first and removed afterwards, so the
		/// stale list is not changed while it is being enumerated. Their listeners are collected
		/// once each, then disposed and removed only if no live or stale interceptor still points
		/// to them. For example, with two views on one buffer, closing the first keeps the listener
		/// alive for the second. Interceptors still busy stay queued until the next view is
		/// registered or unregistered.
		/// </summary>
		private void CheckAndRemoveStale()
		{
			List<Interceptor> qQueuedInterceptors = new List<Interceptor>();
			List<Listener> qCandidateListeners = new List<Listener>();
			foreach (Interceptor qInterceptor in m_lStaleInterceptors)
			{
				if (!qInterceptor.IsProcessingKey()) // do not kill when processing. It bites
				{
					if (qCandidateListeners.IndexOf(qInterceptor.GetListener()) == -1)
					{
						qCandidateListeners.Add(qInterceptor.GetListener());
					}
					qQueuedInterceptors.Add(qInterceptor);
				}
			}
			foreach (Interceptor qInterceptor in qQueuedInterceptors)
			{
				m_lStaleInterceptors.Remove(qInterceptor);
				if (qInterceptor != null)
				{
					qInterceptor.Dispose();
				}
			}
			qQueuedInterceptors.Clear();
			foreach (Listener qListener in qCandidateListeners)
			{
				if (FindViewWithListener(qListener) == null)
				{
					int i = m_lListeners.IndexOf(qListener);
					if (i != -1)
					{
						if (qListener != null)
						{
							qListener.Dispose();
						}
						m_lListeners.RemoveAt(i);
					}
				}
			}
		}
		private void FillRejectedContentTypesList()
		{
			m_RejectedContentTypes.Clear();
			m_RejectedContentTypes.Add("PowerConsole");
		}
		/// <summary>
		/// Searches stale interceptors too, so a listener stays alive while a busy stale
		/// interceptor still uses it.
		/// </summary>
		private Interceptor FindViewWithListener(Listener qListener)
		{
			foreach (Interceptor qInterceptor in m_lInterceptors)
			{
				if (qInterceptor.GetListener() == qListener)
				{
					return qInterceptor;
				}
			}
			foreach (Interceptor qInterceptor in m_lStaleInterceptors)
			{
				if (qInterceptor.GetListener() == qListener)
				{
					return qInterceptor;
				}
			}
			return null;
		}
		/// <summary>
		/// Disposes and removes the listener without checking whether any interceptor still
		/// references it.
		/// </summary>
		private void UnsafeRemoveListener(Listener qListener)
		{
			int i = m_lListeners.IndexOf(qListener);
			if (i != -1)
			{
				if (qListener != null)
				{
					qListener.Dispose();
				}
				m_lListeners.RemoveAt(i);
			}
		}
		/// <summary>
		/// ShowWelcomeDialogs clears the pending flag, so views created afterwards start no new
		/// timer.
		/// </summary>
		private void OnShowWelcomeTimer(object s, EventArgs e)
		{
			try
			{
				// Stopped first, so that it does not tick again while a dialog is open.
				m_qShowWelcomeTimer.Stop();
				ShowWelcomeDialogs();
			}
			catch (Exception qException)
			{
				ExceptionHandling.HandleException(qException);
			}
		}
		/// <summary>
		/// Runs the stored command with true as the second argument and clears it, so each delayed
		/// command runs once.
		/// </summary>
		private void OnTimeoutDelayExecCommand(object sender, EventArgs e)
		{
			try 
			{
				m_TimerDelayExecCommand.Stop();
				ExecuteDTECommand(m_strDelayedCommand, true);
				m_strDelayedCommand = null;
			}
			catch (Exception qException)
			{
				ExceptionHandling.HandleException(qException);
			}
		}
		/// <summary>
		/// Tries numbered log names from 000 up to 1000, moving to the next number only when
		/// opening throws. FileMode.Create truncates an existing file with that name. When every
		/// attempt fails, no listener is created and WriteToLog returns false.
		/// </summary>
		private void ActivateLog()
		{
			int i = 0;
			while (m_TraceLog == null && i <= 1000)
			{
				string strFileName = string.Format("E:\\ViEmu-{0:D3}.log", i);
				try
				{
					m_TraceLog = new FileStream(strFileName, FileMode.Create);
				}
				catch (Exception)
				{
					i++;
				}
			}
			if (m_TraceLog != null)
			{
				m_TraceListener = new TextWriterTraceListener(m_TraceLog);
			}
		}
		/// <summary>
		/// Writes the GUID, ID and name of each DTE command to the trace log, if one is open. The
		/// Commands collection is indexed from 1, so the loop runs from 1 up to Count inclusive.
		/// </summary>
		private void TraceDTECommands()
		{
			DTE qDTE = m_qEditorServices.GetDTE();
			if (qDTE != null)
			{
				Commands qCommands = qDTE.Commands; int iCmdCount = qCommands.Count;
				for (int i = 1; i <= iCmdCount; i++)
				{
					Command qCmd = qCommands.Item(i, 0);
					if (qCmd != null)
					{
						string strCmdName = qCmd.Name;
						// The ID is right-aligned in six characters, so the names line up in the
						// log.
						string strOutLine = string.Format("Guid:{0} - ID:{1,6:D} - {2}", qCmd.Guid, qCmd.ID, qCmd.Name);
						if (m_TraceListener != null)
						{
							m_TraceListener.WriteLine(strOutLine);
							m_TraceListener.Flush();
						}
					}
				}
			}
		}
		#endregion
        #region IDisposable Members
        protected void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
				DisposeResources();
			}
		}

		/// <summary>
		/// Releases resources through DisposeResources and suppresses finalization, since the
		/// cleanup has already run.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

        #endregion
    }
}
