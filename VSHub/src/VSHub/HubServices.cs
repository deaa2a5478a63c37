using System;
using System.IO;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using garvetia;

namespace VSHub
{
	// The Hub's life cycle, the IDE connections it keeps and the capabilities BufAccess asks about
	public sealed partial class Hub
	{
		private unsafe Hub()
		{
			s_qHub = this;
			m_pViCore = (ViCore*)Marshal.AllocHGlobal(sizeof(ViCore));
			m_pClipboards = (Clipboards*)Marshal.AllocHGlobal(sizeof(Clipboards));
			m_pNetSysClipboard = (DotNetSysClipboard*)Marshal.AllocHGlobal(sizeof(DotNetSysClipboard));
			*m_pViCore = new ViCore();
			*m_pClipboards = new Clipboards();
			*m_pNetSysClipboard = new DotNetSysClipboard();
			m_handle_upc = true;
		}

		public unsafe DotNetSysClipboard* GetSysClipboard()
		{
			return m_pNetSysClipboard;
		}

		// Runs a DTE command. A command asked for while one of ours is still running waits for the
		// timer, which calls back with bDelayed set.
		public int ExecuteDTECommand(string strCommand, [MarshalAs(UnmanagedType.U1)] bool bDelayed)
		{
			DTE qDTE = m_qEditorServices.GetDTE();
			if (qDTE == null)
				return VSConstants.E_FAIL;
			if (m_bExecutingOwnDTECommand && !bDelayed)
			{
				m_strDelayedCommand = strCommand;
				if (m_TimerDelayExecCommand == null)
				{
					m_TimerDelayExecCommand = new System.Windows.Forms.Timer();
					m_TimerDelayExecCommand.Interval = 1;
					m_TimerDelayExecCommand.Tick += OnTimeoutDelayExecCommand;
				}
				m_TimerDelayExecCommand.Start();
				return VSConstants.S_OK;
			}
			m_bExecutingOwnDTECommand = true;
			try
			{
				// The command's arguments follow its name after a space
				int iSpace = strCommand.IndexOf(' ');
				if (iSpace < 0)
					qDTE.ExecuteCommand(strCommand, "");
				else
					qDTE.ExecuteCommand(strCommand.Substring(0, iSpace), strCommand.Substring(iSpace + 1));
				return VSConstants.S_OK;
			}
			catch (Exception)
			{
				return VSConstants.E_FAIL;
			}
			finally
			{
				m_bExecutingOwnDTECommand = false;
			}
		}

		// Turns the emulation's caret and key handling on or off for every intercepted view
		private void EnableViEmu(bool bEnable)
		{
			CommonFuncs.ViEmuEnabled = bEnable;
			if (bEnable)
				HandleActivation();
			else
				HandleDeactivation();
		}

		// The text manager's source of IVsTextManagerEvents, or null
		private IConnectionPoint TextManagerEventsSource()
		{
			IConnectionPointContainer qCPC = m_qEditorServices.GetTextManager() as IConnectionPointContainer;
			IConnectionPoint qCP = null;
			Guid guidEvents = typeof(IVsTextManagerEvents).GUID;
			if (qCPC != null)
				qCPC.FindConnectionPoint(ref guidEvents, out qCP);
			return qCP;
		}

		private void RegisterTextManagerEvents()
		{
			IConnectionPoint qCP = TextManagerEventsSource();
			if (qCP != null)
			{
				qCP.Advise(this, out m_iTextManagerEventsCookie);
				m_bTextMgrEventsAdvised = true;
			}
		}

		private void UnregisterTextManagerEvents()
		{
			if (!m_bTextMgrEventsAdvised)
				return;
			TextManagerEventsSource().Unadvise(m_iTextManagerEventsCookie);
			m_bTextMgrEventsAdvised = false;
		}

		// Watches the IDE's Cancel command: an Escape that the IDE handles itself still takes vi back
		// to normal mode
		private void RegisterBeforeExecute_Cancel()
		{
			DTE qDTE = m_qEditorServices.GetDTE();
			if (qDTE == null)
				return;
			m_qCmdEventsCancel = qDTE.Events.get_CommandEvents(VSConstants.VSStd2K.ToString("B"), (int)VSConstants.VSStd2KCmdID.CANCEL);
			m_qCmdEventsCancel.BeforeExecute += OnBeforeExecuteCancel;
		}

		private void OnBeforeExecuteCancel(string strGuid, int nID, object oIn, object oOut, ref bool bCancelDefault)
		{
			try
			{
				if (CommonFuncs.ViEmuEnabled && !m_bExecutingOwnDTECommand)
					EnterNormalMode();
			}
			catch (Exception e)
			{
				ExceptionHandling.HandleException(e);
			}
		}

		public string GetConfigFilePath()
		{
			return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\_viemurc";
		}

		// Runs the user's config file of ex commands, one per line. Errors go to the output pane.
		private unsafe void SourceConfigFile()
		{
			m_had_viemurc_error = false;
			string strPath = GetConfigFilePath();
			if (!File.Exists(strPath))
				return;
			int nLine = 0;
			foreach (string strLine in File.ReadAllLines(strPath))
			{
				++nLine;
				string strError = CommonFuncs.ExecuteExLine(m_pViCore, null, strLine);
				if (strError != null)
				{
					m_had_viemurc_error = true;
					Log.Write(String.Format("{0}({1}): {2}", strPath, nLine, strError));
					OutputString(String.Format("{0}({1}): {2}\n", strPath, nLine, strError), false);
				}
			}
		}

		// The start's licence and trial checks. A notice that is due is shown once the first view opens.
		public void CheckLicenseAndTrial()
		{
			Module1.InitializeTrialCheck();
			string strKey = NGBridge.LicenseTools.GetStoredKey("ViEmuVS");
			// A stored key that does not validate is a wrong licence
			CommonFuncs.WrongLicense = strKey != null && !NGBridge.LicenseTools.IsValidKey(strKey, "ViEmu for Visual Studio");
			m_bPendingWelcomeDialog = CommonFuncs.ShowWelcome || CommonFuncs.TrialAboutToExpire || CommonFuncs.TrialExpired
				|| CommonFuncs.SupportExpired || CommonFuncs.WrongLicense;
		}

		public bool HadConfigFileError()
		{
			return m_had_viemurc_error;
		}

		private unsafe void ReleaseResources()
		{
			if (m_TimerDelayExecCommand != null)
				m_TimerDelayExecCommand.Dispose();
			m_TimerDelayExecCommand = null;
			if (m_TraceListener != null)
				m_TraceListener.Close();
			m_TraceListener = null;
			Log.Close();
			Marshal.FreeHGlobal((IntPtr)m_pViCore);
			Marshal.FreeHGlobal((IntPtr)m_pClipboards);
			Marshal.FreeHGlobal((IntPtr)m_pNetSysClipboard);
			m_pViCore = null;
			m_pClipboards = null;
			m_pNetSysClipboard = null;
			s_qHub = null;
		}

		// The vi selection is shown with the IDE's own selection ("Use Visual Studio selection")
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsVSMultiSelectionPossible()
		{
			return CommonFuncs.GetPreference(Preference.UseVSSelection);
		}

		// The editor's ITextEdit batches are available, unless they were turned off
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsEditSessionBatchingPossible()
		{
			return !m_bBatchesOff && m_qEditorServices != null && m_qEditorServices.GetEdAdaptersFactorySvc() != null;
		}

		private bool m_bBatchesOff;

		public void ToggleBatchesActive()
		{
			m_bBatchesOff = !m_bBatchesOff;
		}

		// Marks a-z are mirrored as IDE bookmarks ("Insert Visual Studio marks")
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsVSBookmarksPossible()
		{
			return CommonFuncs.GetPreference(Preference.InsertVSMark);
		}

		// Highlights are drawn by the text marker taggers rather than the classifiers ("Show text markers")
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsVSSelectionTaggingPossible()
		{
			return CommonFuncs.GetPreference(Preference.TextMarkers);
		}

		// Finds the code window that shows the view and whether it is split
		internal VSS_TSplitStatus QuerySplitStatus(IVsTextView qView)
		{
			VSS_TSplitStatus sss = new VSS_TSplitStatus();
			sss.pCurrentView = qView;
			IVsUIShell qShell = m_qEditorServices.GetServiceProvider().GetService(typeof(SVsUIShell)) as IVsUIShell;
			IEnumWindowFrames qEnum;
			if (qShell == null || ErrorHandler.Failed(qShell.GetDocumentWindowEnum(out qEnum)))
				return sss;
			IVsWindowFrame[] aFrames = new IVsWindowFrame[1];
			uint uFetched;
			while (ErrorHandler.Succeeded(qEnum.Next(1, aFrames, out uFetched)) && uFetched == 1)
			{
				object oDocView;
				aFrames[0].GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out oDocView);
				IVsCodeWindow qCodeWindow = oDocView as IVsCodeWindow;
				if (qCodeWindow == null)
					continue;
				IVsTextView qPrimary, qSecondary;
				qCodeWindow.GetPrimaryView(out qPrimary);
				qCodeWindow.GetSecondaryView(out qSecondary);
				if (qPrimary == qView || (qSecondary != null && qSecondary == qView))
				{
					sss.srpCodeWindow = qCodeWindow;
					sss.srpPrimaryView = qPrimary;
					sss.srpSecondaryView = qSecondary;
					sss.bSplit = qSecondary != null;
					sss.pOtherView = (qPrimary == qView) ? qSecondary : qPrimary;
					break;
				}
			}
			return sss;
		}
	}
}
