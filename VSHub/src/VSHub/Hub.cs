/*
 * Tracks every editor view that the Visual Studio text manager registers, wraps each accepted one
 * in an Interceptor, and pairs it with one Listener per underlying text buffer. Interceptors of
 * unregistered views move to a stale list and are disposed only once they are no longer processing
 * a key. Listeners are disposed once no interceptor uses them. Initialize must run first: it sets
 * up logging, preferences, editor services, text manager events and the extension system. Other
 * calls read the vi core and clipboard structures through raw pointers, relay preference changes
 * into them and show licence or welcome notices on a timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using NGBridge;
using garvetia;
using System.ComponentModel.Design;

namespace VSHub
{
	public sealed partial class Hub : IVsTextManagerEvents, IDisposable
	{
		/// <summary>
		/// The views are listed in registration order, one interceptor for each intercepted view
		/// adapter; every FindInterceptor overload searches this list linearly.
		/// </summary>
		private readonly List<IWpfTextView> m_lViews = new List<IWpfTextView>();
		private readonly List<Interceptor> m_lInterceptors = new List<Interceptor>();
		/// <summary>
		/// Interceptors whose views were unregistered but that may still be inside key processing;
		/// CheckAndRemoveStale disposes them once IsProcessingKey turns false.
		/// </summary>
		private readonly List<Interceptor> m_lStaleInterceptors = new List<Interceptor>();
		/// <summary>
		/// One listener per IVsTextLines buffer, shared by every interceptor whose view shows that
		/// buffer.
		/// </summary>
		private readonly List<Listener> m_lListeners = new List<Listener>();
		/// <summary>
		/// A view is not intercepted when its buffer's content type IsOfType any entry here.
		/// </summary>
		private readonly List<string> m_RejectedContentTypes = new List<string>();
		/// <summary>
		/// Initialize returns E_FAIL unless this is true once RegisterTextManagerEvents has run.
		/// </summary>
		private bool m_bTextMgrEventsAdvised;
		private uint m_iTextManagerEventsCookie;
		/// <summary>
		/// While set, each newly created text view restarts the welcome timer; ShowWelcomeDialogs
		/// clears it whether or not a window was shown.
		/// </summary>
		private bool m_bPendingWelcomeDialog;
		private ExtensionCompatibilitySystem m_qExtCompSys;
		private string m_strInstallationPath;
		private string m_strAppDataFolder;
		private EditorServices m_qEditorServices;
		/// <summary>
		/// These native pointers are dereferenced without null checks by the mode, preference and
		/// user-preference handlers, so they must point to live structures before any of those run.
		/// </summary>
		private unsafe ViCore* m_pViCore;
		private unsafe Clipboards* m_pClipboards;
		private unsafe DotNetSysClipboard* m_pNetSysClipboard;
		private FileStream m_TraceLog;
		private TextWriterTraceListener m_TraceListener;
		/// <summary>
		/// Defaults to false, so preference notices are ignored until
		/// EnableUserPreferencesChangedHandling is called.
		/// </summary>
		private bool m_handle_upc;
		private bool m_had_viemurc_error;
		private static Hub s_qHub = null;
		private DispatcherTimer m_qShowWelcomeTimer;
		/// <summary>
		/// Together with m_strDelayedCommand, holds one pending DTE command that
		/// OnTimeoutDelayExecCommand runs when the timer fires.
		/// </summary>
		private System.Windows.Forms.Timer m_TimerDelayExecCommand;
		private string m_strDelayedCommand;
		private CommandEvents m_qCmdEventsCancel;
		private bool m_bExecutingOwnDTECommand;

		/// <summary>
		/// Singleton access.
		/// </summary>
		public static Hub Get()
		{
			// The new instance is not assigned here, so the returned value depends on construction
			// having stored it in s_qHub.
			if (s_qHub == null)
			{
				new Hub();
			}
			return s_qHub;
		}

		/// <summary>
		/// The order matters: logging comes first so later steps can write to it, preferences are
		/// read before the welcome flags are used, and the return value reflects only whether text
		/// manager events were advised.
		/// </summary>
		public int Initialize(Package qPackage)
		{
			InitializeLogSystem();

			// initialization
			if (s_qHub == null)
			{
				new Hub();
			}
			s_qHub.m_qEditorServices = new EditorServices(qPackage);
			InitializePreferences();

			CommonFuncs.Bridge_SetupLowLevelThings();

			Assembly qAssembly = Assembly.GetExecutingAssembly();
			// This is the folder holding this assembly, e.g. a location of C:\Ext\VSHub.dll gives
			// C:\Ext.
			m_strInstallationPath = Path.GetDirectoryName(qAssembly.Location);
			Get().m_qEditorServices = new EditorServices(qPackage);
			RegisterTextManagerEvents();

			FillRejectedContentTypesList();

			// Go
			ExtensionCompatibilitySystem manager = new ExtensionCompatibilitySystem();
			m_qExtCompSys = manager;
			manager.Initialize();
			RegisterBeforeExecute_Cancel();
			TraceDTECommands();
			SourceConfigFile();
			return m_bTextMgrEventsAdvised ? VSConstants.S_OK : VSConstants.E_FAIL;
		}

		/// <summary>
		/// Text manager events are unregistered first so no view arrives while the lists are being
		/// emptied; both live and stale interceptors get AboutToDestroy before the lists are
		/// cleared.
		/// </summary>
		public int Terminate()
		{
			UnregisterTextManagerEvents();
			// destruct interceptors
			foreach (Interceptor i in m_lInterceptors)
				i.AboutToDestroy();
			m_lInterceptors.Clear();
			foreach (Interceptor i in m_lStaleInterceptors)
				i.AboutToDestroy();
			m_lStaleInterceptors.Clear();
			m_lListeners.Clear();
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Uses the roaming ApplicationData folder plus \ViEmu, creating it when absent. Any
		/// failure is swallowed, so m_strAppDataFolder may be set while the log was never
		/// initialised.
		/// </summary>
		public void InitializeLogSystem()
		{
			try
			{
				string strAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ViEmu";
				m_strAppDataFolder = strAppData;
				if( ! Directory.Exists( strAppData ))
					Directory.CreateDirectory(m_strAppDataFolder);
				Log.Init(m_strAppDataFolder + @"\ViEmu.log");
			}
			catch( Exception )
			{
			}
		}

		/// <summary>
		/// ShowWelcome comes from the first-run preference and PendingSetKeybindings from the
		/// last-shutdown preference; any exception leaves those flags as they were.
		/// </summary>
		public void InitializePreferences()
		{
			try
			{
				CommonFuncs.ReadPreferences();
				CommonFuncs.ShowWelcome = GetPreference(Preference.ViEmu_FirstRun);
				CommonFuncs.PendingSetKeybindings = GetPreference(Preference.ViEmu_LastShutdown);
			}
			catch( Exception )
			{
			}
		}


		/// <summary>
		/// U1 marshals the result as a one-byte boolean for native callers.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsViEmuEnabled()
		{
			return CommonFuncs.ViEmuEnabled;
		}


		/// <summary>
		/// At most one notice is shown, chosen in priority order: support expired, wrong licence,
		/// trial expired, trial about to expire, then welcome. Afterwards all five flags are
		/// cleared so that no further notice appears in this session.
		/// </summary>
		public void ShowWelcomeDialogs()
		{
			// 1. check expired support
			// 2. check wrong renewal license
			if (m_bPendingWelcomeDialog)
			{
				System.Windows.Window wnd = null;
				if (CommonFuncs.SupportExpired) 
				{
					wnd = new VTUIHelper.SupportExpired();
				}
				else if (CommonFuncs.WrongLicense)
				{
					wnd = new VTUIHelper.WrongLicense();
				}
				else 
				if (CommonFuncs.TrialExpired)
				{
					wnd = new VTUIHelper.TrialExpired();
				}
				else 
				if (CommonFuncs.TrialAboutToExpire)
				{
					wnd = new VTUIHelper.TrialAboutToExpire();
				}
				else 
				if (CommonFuncs.ShowWelcome)
				{
					if (LicenseTools.LK_valid_license)
						wnd = new VTUIHelper.WelcomeWithLicense();
					else
						wnd = new VTUIHelper.Welcome();
				}

				if (wnd != null)
				{
					CommonFuncs.TrialAboutToExpire = false;
					CommonFuncs.TrialExpired = false;
					CommonFuncs.ShowWelcome = false;
					CommonFuncs.SupportExpired = false;
					CommonFuncs.WrongLicense = false;
					System.Windows.Window mainwnd = System.Windows.Application.Current.MainWindow;
					// Owning the window by the IDE main window keeps the modal notice centred over
					// it and blocks input to it until it is closed.
					wnd.Owner = mainwnd;
					wnd.ShowDialog();
				}

    
				m_bPendingWelcomeDialog = false;

				// When a keybinding reset is pending, the package's own set-keybindings menu
				// command is invoked, as if the user had chosen it; nothing happens if the command
				// service or command is not found.
				if ((CommonFuncs.ViEmuEnabled) && (CommonFuncs.PendingSetKeybindings))
				{
					// force reattaching keybindings
					MenuCommandService mcs = m_qEditorServices.GetMenuCommandService();
					if (mcs != null)
					{
						CommandID cmdid = new CommandID(
							ViEmuGuids.guidViEmuTenCmdSet,
							PkgCmdIDList.cmdidSetKeybindings);
						MenuCommand cmd = mcs.FindCommand(cmdid);
						if (cmd != null)
						{
							cmd.Invoke();
						}
					}
				}

			}
		}
		//#############################################################################
		// IVsTextManagerEvents
		//#############################################################################
		public void OnRegisterMarkerType(int iMarkerType)
		{ }

		/// <summary>
		/// Exceptions go to HandleException so that none propagate back into the text manager's
		/// notification call.
		/// </summary>
		public void OnRegisterView(IVsTextView pView)
		{
			try
			{
				InterceptView(pView);
			}
			catch (Exception e)
			{
				ExceptionHandling.HandleException(e);
			}
		}

		public void OnUnregisterView(IVsTextView pView)
		{
			try
			{
				UninterceptView(pView);
			}
			catch (Exception e)
			{
				ExceptionHandling.HandleException(e);
			}
		}

		public unsafe void OnUserPreferencesChanged(VIEWPREFERENCES[] pViewPrefs
												  , FRAMEPREFERENCES[] pFramePrefs
												  , LANGPREFERENCES[] pLangPrefs
												  , FONTCOLORPREFERENCES[] pColorPrefs)
		{
			try
			{
				// User preference notices are ignored between DisableUserPreferencesChangedHandling
				// and EnableUserPreferencesChangedHandling.
				if(m_handle_upc)
				{
					List<Interceptor>.Enumerator enumerator;

					// Each live interceptor is told first, before the shared vi core flag is
					// updated.
					enumerator = m_lInterceptors.GetEnumerator(); while (enumerator.MoveNext()) { enumerator.Current.OnUserPreferencesChanged(); }

					if (pViewPrefs != null)
					{
						// Only the first view-preferences entry is read; a nonzero
						// visible-whitespace value turns on the core's list flag.
						m_pViCore->list = pViewPrefs[0].fVisibleWhitespace != 0;
					}
				}
			}
			catch (Exception e)
			{
				ExceptionHandling.HandleException(e);
			}
		}


		//#############################################################################
		// Hub functions
		//#############################################################################

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsPendingSetKeybindings()
		{
			return CommonFuncs.PendingSetKeybindings;
		}

		/// <summary>
		/// Updates the in-memory flag and persists it as the last-shutdown preference, which
		/// InitializePreferences reads back on the next start.
		/// </summary>
		public void SetPendingSetKeybindings([MarshalAs(UnmanagedType.U1)] bool bSet)
		{
			CommonFuncs.PendingSetKeybindings = bSet;
			CommonFuncs.WritePreference(Preference.ViEmu_LastShutdown, bSet );
		}

		public void TextViewCreated(IWpfTextView qTextView)
		{
			try
			{
				// Each call while a welcome notice is pending starts the two seconds again; the
				// timer of an earlier view is stopped first, so only one is ever running.
				if ( m_bPendingWelcomeDialog ) 
				{
					if (m_qShowWelcomeTimer != null)
						m_qShowWelcomeTimer.Stop();
					// A fresh timer per call; its tick runs OnShowWelcomeTimer on the dispatcher
					// thread.
					m_qShowWelcomeTimer = new DispatcherTimer();
					m_qShowWelcomeTimer.Tick += new EventHandler(OnShowWelcomeTimer);
					TimeSpan ts = TimeSpan.FromSeconds(2);
					m_qShowWelcomeTimer.Interval = ts;
					m_qShowWelcomeTimer.Start();
				}
			}
			catch (Exception e)
			{
				ExceptionHandling.HandleException(e);
			}
		}

		/// <summary>
		/// Returns the first live interceptor whose view shows this exact buffer instance, or null;
		/// stale interceptors are not searched.
		/// </summary>
		public Interceptor FindInterceptor(ITextBuffer qBuffer)
		{
			foreach (Interceptor i in m_lInterceptors)
			{
				IWpfTextView view = i.GetView();
				if ((view != null) && (view.TextBuffer == qBuffer))
				{
					return i;
				}
			}
			return null;
		}

		/// <summary>
		/// Comparison ignores case, so C:\a\B.cs matches c:\A\b.cs. The vi buffer's file name, read
		/// as a null-terminated character string, is preferred; the editor-services path is used
		/// only when that is unavailable.
		/// </summary>
		public unsafe Interceptor FindInterceptor(string strFileName)
		{
			string strInterceptorFileName = null;

			foreach (Interceptor i in m_lInterceptors)
			{
				// first try VI buffer
				if ((i.GetBufAccess() != null) && (i.GetBufAccess().GetFileName() != null))
				{
					strInterceptorFileName = new string(i.GetBufAccess().GetFileName());
					if (String.Compare(strFileName, strInterceptorFileName, true) == 0)
					{
						return i;
					}
				}
				// then use the editor services
				else
				{
					strInterceptorFileName = "";
					if (m_qEditorServices.GetFilePath(i.GetView(), ref strInterceptorFileName)
						&& (String.Compare(strFileName, strInterceptorFileName, true) == 0))
					{
						return i;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Matching is by reference to the adapter object; null means the view was never
		/// intercepted or is already stale.
		/// </summary>
		public Interceptor FindInterceptor(IVsTextView qViewAdapter)
		{
			foreach (Interceptor i in m_lInterceptors)
			{
				if (i.GetViewAdapter() == qViewAdapter)
					return i;
			}
			return null;
		}

		public Interceptor FindInterceptor(IWpfTextView qTextView)
		{
			foreach (Interceptor i in m_lInterceptors)
			{
				if (i.GetView() == qTextView)
					return i;
			}
			return null;
		}


		/// <summary>
		/// Identity match on the buffer object; used to share one listener among views of the same
		/// buffer.
		/// </summary>
		public Listener FindListener(IVsTextLines qLines)
		{
			foreach (Listener i in m_lListeners)
			{
				if (i.GetLines() == qLines)
					return i;
			}
			return null;
		}

		/// <summary>
		/// Asks for the view that has focus (first argument 1) in any buffer (null); returns null
		/// if none is active or the active view is not intercepted.
		/// </summary>
		public Interceptor GetActiveInterceptor()
		{
			IVsTextView pActiveView = null;
			if (s_qHub == null)
			{
				new Hub();
			}
			int iRet = s_qHub.m_qEditorServices.GetTextManager().GetActiveView(1, null, out pActiveView);
			if (ErrorHandler.Succeeded(iRet))
			{
				return Get().FindInterceptor(pActiveView);
			}
			return null;
		}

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


		public string GetAppDataFolder()
		{
			return m_strAppDataFolder;
		}

        /// <summary>
        /// The pointer must reference a null-terminated character string.
        /// </summary>
        public unsafe int ExecuteDTECommand(char* pszCommand)
        {
			return ExecuteDTECommand(new string(pszCommand), false);
		}

        public int ExecuteDTECommand( string strCommand )
        {
			return ExecuteDTECommand(strCommand, false);
		}

        [return: MarshalAs(UnmanagedType.U1)]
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
		/// CommonFuncs switches the core's mode; the caret shape is then refreshed on the focused
		/// view only.
		/// </summary>
		public unsafe void EnterInsertMode()
		{
			ViCore* pViCore = m_pViCore;
			// The caret and cursor are switched only when the core is not already in that mode, so
			// repeated calls are no-ops.
			if (pViCore->mode != (int)ViMode.VI_MODE_INSERT)
			{
			    CommonFuncs.EnterInsertMode(pViCore, false);
				Interceptor activeInterceptor = GetActiveInterceptor();
				if (activeInterceptor != null)
				{
					activeInterceptor.GetBufAccess().SetCaretType(CommonFuncs.GetCaretShapeForMode(pViCore));
				}
			}
		}

		public unsafe void EnterNormalMode()
		{
			ViCore* pViCore = m_pViCore;
			// The mode is written before the visual state is reset and the caret type is refreshed.
			if (pViCore->mode != (int)ViMode.VI_MODE_NORMAL)
			{
				pViCore->mode = (int)ViMode.VI_MODE_NORMAL;
				// Leaving a non-normal mode also resets the visual-selection state held in the
				// core.
				CommonFuncs.EnterNormalModeMoves(&pViCore->visual, false);
				Interceptor activeInterceptor = GetActiveInterceptor();
                if (activeInterceptor != null)
                {
                    activeInterceptor.GetBufAccess().SetCaretType(CommonFuncs.GetCaretShapeForMode(pViCore));
                }
			}
		}

		/// <summary>
		/// Reads the core's integer mode and casts it; values outside ViMode are returned
		/// unchanged.
		/// </summary>
		public unsafe ViMode GetViMode()
		{
			return (ViMode)m_pViCore->mode;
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
		/// Looks up the output pane by its GUID and, when absent, creates it visible and not
		/// cleared with the solution, then fetches it again. Text is written only if a pane was
		/// obtained; activate_output then runs View.Output to bring the window forward.
		/// </summary>
		public void OutputString(string text, [MarshalAs(UnmanagedType.U1)] bool activate_output)
		{
			IVsOutputWindow outputWindow;
			IVsOutputWindowPane outputPane = null;

			outputWindow = m_qEditorServices.GetVSOutputWindow();
			if (outputWindow != null)
			{
				if (ErrorHandler.Failed(outputWindow.GetPane(ref ViEmuGuids.guidViEmuOutputPane, out outputPane)))
				{
					if (ErrorHandler.Succeeded(outputWindow.CreatePane(
						ref ViEmuGuids.guidViEmuOutputPane,
						"ViEmu",
						(Int32)(Convert.ToInt32(true)),
						(Int32)(Convert.ToInt32(false)))))
					{
						outputWindow.GetPane(ref ViEmuGuids.guidViEmuOutputPane, out outputPane);
					}
				}
			}
			if (outputPane != null)
			{
				outputPane.OutputString(text);
				if (activate_output)
					ExecuteDTECommand("View.Output");
			}
		}

		/// <summary>
		/// This overload passes true, so the Output window is brought forward on every call.
		/// </summary>
		public void OutputString(ViString s)
		{
			OutputString(s, true);
		}

		/// <summary>
		/// Flushing after every line keeps the file current if the process ends abruptly; returns
		/// false when ActivateLog has not opened a log.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool WriteToLog(string strLine)
		{
			if (m_TraceListener != null)
			{
				m_TraceListener.WriteLine(strLine);
				m_TraceListener.Flush();
				return true;
			}
			return false;
		}

        public int GetIncSearchMarkerID()
        {
            return 0;
        }


        //###############################################################
        // COM support
        //###############################################################
        /// <summary>
        /// Queries an object for an Interface and provides a typed object in return.
        /// </summary>
        /// <param name="pUnknown"> Pointer to the Unknown Object' VTBL. </param>
        /// <param name="objType"> The Interface Type requested. </param>
        /// <param name="objRet"> Reference to the object that will contain the requested interface </param>
        /// <returns> OLE error (0 = Success) </returns>
        public int QueryInterface(IntPtr pUnknown, Type objType, ref object objRet) 
        {
            IntPtr ip = new IntPtr();
            int retVal;

            Guid iid = objType.GUID;
            retVal = Marshal.QueryInterface(pUnknown, ref iid, out ip);
            if (retVal == VSConstants.S_OK)
            {
                objRet = Marshal.GetTypedObjectForIUnknown(ip, objType);
                Marshal.Release(ip);
            }
            return retVal;
	    }

        /// <summary>
        /// Queries an object for an Interface.
        /// </summary>
        /// <param name="queriedObject"> The Object that you are querying. </param>
        /// <param name="objType"> The Interface Type that you are requesting. </param>
        /// <param name="objRet"> </param>
        /// <returns> OLE error (0 = Success) </returns>
        public int QueryInterface(object queriedObject, Type objType, ref object objRet)
        {
            // A managed object answers by its own type
            if (!Marshal.IsComObject(queriedObject))
            {
                if (!objType.IsInstanceOfType(queriedObject))
                    return VSConstants.E_NOINTERFACE;
                objRet = queriedObject;
                return VSConstants.S_OK;
            }
            // GetIUnknownForObject adds a reference, released at the end whether or not the query
            // succeeded.
            IntPtr pUnknown = Marshal.GetIUnknownForObject(queriedObject);
            IntPtr ip = new IntPtr();
            int retVal;

            Guid iid = objType.GUID;
            retVal = Marshal.QueryInterface(pUnknown, ref iid, out ip);
            if (retVal == VSConstants.S_OK)
            {
                objRet = Marshal.GetTypedObjectForIUnknown(ip, objType);
                Marshal.Release(ip);
            }
            Marshal.Release(pUnknown);
            return retVal;
        }

		/// <summary>
		/// Mirrors one boolean preference into CommonFuncs flags, vi core fields, or both.
		/// XorIncSearchHighlighting also sets the clipboards' syncwrite flag, and HLSearch is
		/// stored as byte 1 or 0. UseVSSelection ignores b and notifies every live interceptor that
		/// has buffer access. EscapeExitCparenBlockIDayAfterBoundary and any unlisted preference
		/// change nothing.
		/// </summary>
		public unsafe void NotifyJustChangedPref(Preference p, [MarshalAs(UnmanagedType.U1)] bool b)
		{
			switch (p)
			{
                case Preference.ViEmu_Enabled: EnableViEmu(b); break;
                case Preference.AlwaysFocusWpfTextView: CommonFuncs.AlwaysFocusWpfTextView = b; break;
                case Preference.XorIncSearchHighlighting: CommonFuncs.XorIncSearchHighlighting = b; m_pClipboards->syncwrite = b; break;
                case Preference.CriticalStartupDone: CommonFuncs.CriticalStartupDone = b; break;
                case Preference.EscapeExitCparenBlockIDay: CommonFuncs.EscapeExitCparenBlockIDay = b; break;
                case Preference.EscapeExitCparenBlockIDayAfterBoundary: break;
                case Preference.HandleShiftPagingAndLineMotionKey: CommonFuncs.HandleShiftPagingAndLineMotionKey = b; break;
                case Preference.InputModeEscape_Switch2NormalMode: CommonFuncs.InputModeEscapeSwitchToNormalMode = b; m_pViCore->escnormal = b; break;
                case Preference.ShowCmdLine: CommonFuncs.ShowCmdLine = b; break;
                case Preference.ShowModeString: CommonFuncs.ShowModeString = b; break;
                case Preference.WrapScanForTextBuffers: m_pViCore->wrapscan_text = b; break;
                case Preference.WrapScanForNonTextBuffers: m_pViCore->wrapscan_other = b; break;
                case Preference.Use_Quick_YIW: m_pViCore->quickyiw = b; break;
                case Preference.Use_C_PP_Auto_indent: m_pViCore->cindent = b; break;
                case Preference.IgnoreCapsLock: m_pViCore->ignorecapslock = b; break;
                case Preference.BeepOnErrors: m_pViCore->errorbells = b; break;
                case Preference.IgnoreCase: m_pViCore->ignorecase = b; break;
                case Preference.SmartCase: m_pViCore->smartcase = b; break;
                case Preference.HLSearch: m_pViCore->hlsearch = (byte)(b ? 1 : 0); break;
                case Preference.IncSearch: m_pViCore->incsearch = b; break;
                case Preference.UseVSSelection:
                    foreach (Interceptor i in m_lInterceptors)
                        if (i.GetBufAccess() != null)
                            i.GetBufAccess().OnUseVSSelChanged();
                    break;
				default: break;
            }
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetPreference(Preference p)
		{
			return CommonFuncs.GetPreference(p);
		}

		public void WritePreference(Preference p, [MarshalAs(UnmanagedType.U1)] bool b)
		{
			CommonFuncs.WritePreference(p, b);
		}


		public ExtensionCompatibilitySystem GetExtensionCompatibilitySystem()
		{
			return m_qExtCompSys;
		}

		// Public implementation of Dispose pattern callable by consumers.
		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
		}

		//++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++
		//
		// Helper functions
		//


		private void HandleActivation()
		{
			foreach (Interceptor i in m_lInterceptors)
			{
				if( i.GetBufAccess() != null )
					i.GetBufAccess().EnableViEmuCaret(true);
			}
		}

		private void HandleDeactivation()
		{
			foreach (Interceptor i in m_lInterceptors)
			{
				if( i.GetBufAccess() != null )
					i.GetBufAccess().EnableViEmuCaret(false);
			}
		}

		private void InterceptView(IVsTextView qView)
		{
			// Views are intercepted only when InterceptionEnabled is set; otherwise only the
			// stale cleanup runs.
			if (CommonFuncs.InterceptionEnabled)
			{
				try
				{
					// Any exception from resolving the WPF view, its path or its content type
					// abandons interception through the catch below.
					IWpfTextView view = m_qEditorServices.GetWpfTextView(qView);

					string strFilePath = null;
					Get().m_qEditorServices.GetFilePath(view, ref strFilePath);

					IContentType ct = view.TextBuffer.ContentType;
					bool bReject = false;
					foreach (string strRejected in m_RejectedContentTypes)
					{
						if (ct.IsOfType(strRejected))
						{
							bReject = true;
							break;
						}
					}

					// This early return, like the one in the catch, also skips CheckAndRemoveStale
					// for this call.
					if( bReject )
						return;
				}
				catch (Exception)
				{
					return;
				}
				IVsTextLines qLines;
				// Views without a text buffer are not intercepted.
				qView.GetBuffer(out qLines);
				if (qLines == null)
					return;
				Interceptor qInt = new Interceptor(qView);
				m_lInterceptors.Add(qInt);
				if (qLines != null)
				{
					// A second view on the same buffer reuses the existing listener, so edits to
					// the buffer are handled once for all its views.
					Listener qListener = FindListener(qLines);
					if (qListener == null)
					{
						qListener = new Listener(qLines);
						m_lListeners.Add(qListener);
					}
					qInt.SetListener(qListener);
					qListener.RegisterInterceptor(qInt);
				}
			}
			CheckAndRemoveStale();
		}

		/// <summary>
		/// The interceptor is detached from its listener and moved to the stale list rather than
		/// disposed, since it may still be handling a key; the cleanup that follows disposes it if
		/// it is idle.
		/// </summary>
		private void UninterceptView(IVsTextView qView)
		{
			Interceptor qFound = null;
			foreach (Interceptor i in m_lInterceptors)
			{
				if (i.GetViewAdapter() == qView)
				{
					qFound = i;
					break;
				}
			}
			if (qFound != null)
			{
				qFound.GetListener().UnregisterInterceptor(qFound);
				m_lInterceptors.Remove(qFound);
				m_lStaleInterceptors.Add(qFound);
				qFound.SetStale();
			}

			CheckAndRemoveStale();
		}

		/// Removes any stale interceptors. Also removes listeners when no
		/// interceptors are associated with that listener anymore.
		private void CheckAndRemoveStale()
		{
			// Two passes are used because removing from m_lStaleInterceptors while enumerating it
			// would invalidate the enumerator. Only listeners of removed interceptors are
			// reconsidered: with two views on one buffer and one closed, the other live
			// interceptor still references the listener, so it survives.
			List<Listener> qListeners = new List<Listener>();
			List<Interceptor> qMarkedForRemoval = new List<Interceptor>();
			List<Interceptor>.Enumerator enumerator;

			enumerator = m_lStaleInterceptors.GetEnumerator(); while (enumerator.MoveNext())
			{
				Interceptor i = enumerator.Current;

				// A stale interceptor still processing a key stays in the list until a later
				// register or unregister triggers this check again.
				if (!i.IsProcessingKey())
				{
					if (!qListeners.Contains(i.GetListener()))
						qListeners.Add(i.GetListener());
					qMarkedForRemoval.Add(i);
				}
			}

			enumerator = qMarkedForRemoval.GetEnumerator(); while (enumerator.MoveNext())
			{
				Interceptor i = enumerator.Current;

				m_lStaleInterceptors.Remove(i);
				if (i != null)
				{
					i.Dispose();
				}
			}
			
			qMarkedForRemoval.Clear();

			List<Listener>.Enumerator enumerator2;

			enumerator2 = qListeners.GetEnumerator(); while (enumerator2.MoveNext()) 
			{
				Listener l = enumerator2.Current;

				if (FindViewWithListener(l) == null)
				{
					UnsafeRemoveListener(l);
				}
			}
		}
		private void FillRejectedContentTypesList()
		{
			// Clearing first means repeated calls do not add duplicate entries.
			m_RejectedContentTypes.Clear();
			m_RejectedContentTypes.Add("PowerConsole");
		}

		/// <summary>
		/// Both live and stale interceptors count, so a listener stays alive while any stale
		/// interceptor still holds it.
		/// </summary>
		private Interceptor FindViewWithListener(Listener qListener)
		{
			foreach (Interceptor i in m_lInterceptors)
			{
				if (i.GetListener() == qListener)
					return i;
			}
			foreach (Interceptor i in m_lStaleInterceptors)
			{
				if (i.GetListener() == qListener)
					return i;
			}
			return null;
		}

		/// <summary>
		/// Disposes the listener only when it is present in m_lListeners, then removes it by index.
		/// </summary>
		private void UnsafeRemoveListener(Listener qListener)
		{
            int index = m_lListeners.IndexOf(qListener);

            if( index != -1 )
            {
                if (qListener != null)
                    qListener.Dispose();
                m_lListeners.RemoveAt(index);
            }
		}


		private void OnShowWelcomeTimer(object s, EventArgs e)
		{
			try
			{
				// Stopped first, so that it does not tick again while the notice is open.
				m_qShowWelcomeTimer.Stop();
				ShowWelcomeDialogs();
			}
			catch (Exception ex)
			{
				ExceptionHandling.HandleException(ex);
			}
		}

		private void OnTimeoutDelayExecCommand(object sender, EventArgs e)
		{
			try
			{
				// The timer is stopped before execution so the command runs once; the flag passed
				// as true distinguishes this delayed run, and the stored command is cleared
				// afterwards.
				m_TimerDelayExecCommand.Stop();
				ExecuteDTECommand(m_strDelayedCommand, true);
				m_strDelayedCommand = null;
			}
			catch (Exception ex)
			{
				ExceptionHandling.HandleException(ex);
			}
		}

		

		/// <summary>
		/// Tries numbered file names, formatted with at least three digits (0 gives 000, 7 gives
		/// 007, 1000 gives 1000), until one can be created. FileMode.Create overwrites an existing
		/// file. If all 1001 names fail, no trace listener exists and WriteToLog returns false.
		/// </summary>
		private void ActivateLog()
		{
			// try lots of names
			int i = 0;
			while (m_TraceLog == null && i <= 1000)
			{
				string strFilename = String.Format(@"E:\ViEmu-{0:D3}.log", i);
				try
				{

					m_TraceLog = new FileStream(strFilename, FileMode.Create);
				}
				catch 
				{
					++i;
				}
			}
			if (m_TraceLog != null)
			{
				m_TraceListener = new TextWriterTraceListener(m_TraceLog);
			}
		}

		/// <summary>
		/// The DTE Commands collection is indexed from 1, so the loop runs from 1 to Count
		/// inclusive. The ID is right-aligned in six characters, e.g. 42 becomes four spaces then
		/// 42. Nothing is written unless ActivateLog opened a log.
		/// </summary>
		private void TraceDTECommands()
		{
			DTE dte = m_qEditorServices.GetDTE();
			if (dte != null)
			{
				EnvDTE.Commands dtecommands = dte.Commands;
				int n = dtecommands.Count;
				for (int i = 1; i <= n; ++i)
				{
					EnvDTE.Command c = dtecommands.Item(i, 0);
					if (c != null)
					{
						string name = c.Name;
						WriteToLog(String.Format("Guid:{0} - ID:{1,6:D} - {2}", c.Guid, c.ID, c.Name ));
					}
				}
			}
		}
	}

	/// <summary>
	/// Command IDs within the package's command set; cmdidSetKeybindings is paired with
	/// guidViEmuTenCmdSet in ShowWelcomeDialogs to find the set-keybindings command.
	/// </summary>
	public class PkgCmdIDList
	{
		public static int cmdidSetKeybindings				= 2001;
		public static int cmdidEnableDisable				= 2002;
		public static int cmdidViEmuSettings				= 2003;
		public static int cmdidViEmuSupport					= 2004;
		public static int cmdidViEmuPurchase				= 2005;
		public static int cmdidViEmuDoc						= 2006;
		public static int cmdidViEmuWebsite					= 2007;
		public static int cmdidViEmuCustomerArea			= 2008;
		public static int cmdidViEmuOpenInstallDir			= 2009;
		public static int cmdidViEmuEnterLicense			= 2010;
		public static int cmdidViEmuEnterInputMode			= 2020;
		public static int cmdidViEmuEnterNormalMode			= 2021;
		public static int cmdidViEmuEnterVisualMode			= 2022;
	};

	/// <summary>
	/// A plain value holder for a keystroke binding; the modifier properties marshal as one-byte
	/// booleans.
	/// </summary>
	public struct ViEmuKeystrokeCommand
	{
        string m_strName;
        uint uValue;
        uint fShift;
        bool uhasControlKey;
        bool uhasShiftKey;
        bool uhasAltKey;

        public string Name
		{
			get
			{
                return m_strName;
			}
			set
			{
                m_strName = value;
			}
		}
		public uint Value
        {
			get
			{
                return uValue;
			}
			set
			{
                uValue = value;
			}
		}
		/// <summary>
		/// This property reads and writes the field fShift.
		/// </summary>
		public uint uCode
		{
			get
			{
                return fShift;
			}
			set
			{
                fShift = value;
			}
		}
		public bool m_hasControl
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return uhasControlKey;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				uhasControlKey = value;
			}
		}
		public bool m_hasShift
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return uhasShiftKey;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				uhasShiftKey = value;
			}
		}
		public bool m_hasAlt
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return uhasAltKey;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				uhasAltKey = value;
			}
		}
	};

	public class CmdHelperClass
	{
	}
}
