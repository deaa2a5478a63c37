// The harness that plays Visual Studio for the example and the tests: builds the stand-in services,
// creates the package and sites it (so the package starts the Hub), opens views on files as the
// editor does (view creation listeners, key processor, text manager registration), types keys into a
// view's command filter chain and invokes the package's menu commands.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using ObtaNix;
using VSHub;
using Cmd2K = Microsoft.VisualStudio.VSConstants.VSStd2KCmdID;

namespace VsHost
{
	public sealed class Host
	{
		private static JoinableTaskContext s_qTaskContext;
		public readonly TextManager m_qTextManager = new TextManager();
		public readonly Dte m_qDte;
		public readonly Shell m_qShell;
		public readonly ViEmuPackage m_qPackage = new ViEmuPackage();
		// What the editor's key processor provider threw for the last view, if anything
		public Exception m_qKeyProcessorError;

		public Host()
		{
			// ThreadHelper's context: its main thread posts to this thread's dispatcher
			if (s_qTaskContext == null)
			{
				SynchronizationContext.SetSynchronizationContext(new DispatcherContext(Dispatcher.CurrentDispatcher));
				s_qTaskContext = new JoinableTaskContext();
			}
			m_qDte = new Dte(this);
			m_qShell = new Shell(m_qTextManager, m_qDte, s_qTaskContext);
			((IVsPackage)m_qPackage).SetSite(m_qShell);
		}

		public View ActiveView { get { return m_qTextManager.m_qActiveView; } }
		public List<string> Commands { get { return m_qDte.m_lExecuted; } }
		public string StatusText { get { return m_qShell.m_strStatusText; } }

		public string OutputText
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				foreach (OutputPane p in m_qShell.m_dPanes.Values)
					sb.Append(p.m_qText);
				return sb.ToString();
			}
		}

		// Opens a document window on the file (empty if there is none) and makes its view active
		public View OpenView(string strPath)
		{
			string strFull = Path.GetFullPath(strPath);
			TextBuffer qBuffer = new TextBuffer(strFull, File.Exists(strFull) ? File.ReadAllText(strFull) : "");
			View v = new View(m_qTextManager, qBuffer);
			m_qShell.m_lWindows.Add(new CodeWindow() { m_qPrimary = v });
			ShowView(v);
			return v;
		}

		// What the editor does for a new view
		private void ShowView(View v)
		{
			new NG_ViewCreationListener().TextViewCreated(v);
			new Caret_ViewCreationListener().TextViewCreated(v);
			try
			{
				new ViEmuKeyProcessorProvider().GetAssociatedProcessor(v);
				m_qKeyProcessorError = null;
			}
			catch (Exception e)
			{
				m_qKeyProcessorError = e;
			}
			m_qTextManager.RegisterView(v, v.m_qBuffer);
			m_qTextManager.m_qActiveView = v;
			// The taggers and the classifier the editor asks for when it shows the view
			v.m_qSelectionTagger = new ViEmuSelectionTaggerProvider().CreateTagger<ViEmuSelectionTag>(v, v.m_qBuffer) as ViEmuSelectionTagger;
			v.m_qHLSearchTagger = new ViEmuHLSearchTaggerProvider().CreateTagger<ViEmuHLSearchTag>(v, v.m_qBuffer) as ViEmuHLSearchTagger;
			ViEmuSelectionClassifierProvider qProvider = new ViEmuSelectionClassifierProvider();
			typeof(ViEmuSelectionClassifierProvider).GetField("ClassificationRegistry", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(qProvider, m_qShell);
			v.m_qClassifier = qProvider.GetClassifier(v.m_qBuffer) as ViEmuClassifier;
			v.m_qClassifier.GetClassificationSpans(new SnapshotSpan(v.TextSnapshot, 0, v.TextSnapshot.Length));
		}

		public CodeWindow WindowOf(View v)
		{
			return m_qShell.m_lWindows.Find(w => w.m_qPrimary == v || w.m_qSecondary == v);
		}

		// Closes a view; closing the primary view closes its window
		public void CloseView(View v)
		{
			CodeWindow w = WindowOf(v);
			if (w.m_qPrimary == v && w.m_qSecondary != null)
				CloseView(w.m_qSecondary);
			m_qTextManager.UnregisterView(v);
			v.m_qBuffer.m_lViews.Remove(v);
			if (w.m_qSecondary == v)
				w.m_qSecondary = null;
			else
				m_qShell.m_lWindows.Remove(w);
			if (ActiveView == v)
				m_qTextManager.m_qActiveView = (w.m_qSecondary == null && m_qShell.m_lWindows.Contains(w)) ? w.m_qPrimary
					: (m_qShell.m_lWindows.Count > 0) ? m_qShell.m_lWindows[m_qShell.m_lWindows.Count - 1].m_qPrimary : null;
		}

		// Window.Split: adds a second view of the buffer to the window, or removes it
		public void ToggleSplit(View v)
		{
			CodeWindow w = WindowOf(v);
			if (w.m_qSecondary != null)
			{
				CloseView(w.m_qSecondary);
				return;
			}
			w.m_qSecondary = new View(m_qTextManager, v.m_qBuffer);
			w.m_qSecondary.MoveCaret(v.CaretPoint);
			ShowView(w.m_qSecondary);
			m_qTextManager.m_qActiveView = v;
		}

		private static readonly Dictionary<string, Cmd2K> s_dKeys = new Dictionary<string, Cmd2K>()
		{
			{ "Esc", Cmd2K.CANCEL }, { "CR", Cmd2K.RETURN }, { "BS", Cmd2K.BACKSPACE }, { "Tab", Cmd2K.TAB },
			{ "Del", Cmd2K.DELETE }, { "Left", Cmd2K.LEFT }, { "Right", Cmd2K.RIGHT }, { "Up", Cmd2K.UP },
			{ "Down", Cmd2K.DOWN }, { "Home", Cmd2K.HOME }, { "End", Cmd2K.END }, { "PageUp", Cmd2K.PAGEUP },
			{ "PageDown", Cmd2K.PAGEDN },
		};

		// Types keys into the view's command filter chain as the editor sends them: characters as
		// TYPECHAR; <Esc> <CR> <BS> <Tab> <Del> <Left> <Right> <Up> <Down> <Home> <End> <PageUp>
		// <PageDown> as their commands; <C-x> as the control character; <lt> as '<'
		public void SendKeys(View v, string strKeys)
		{
			for (int i = 0; i < strKeys.Length; ++i)
			{
				char ch;
				Cmd2K cmd = NextKey(strKeys, ref i, out ch);
				IntPtr pvaIn = IntPtr.Zero;
				if (cmd == Cmd2K.TYPECHAR)
				{
					pvaIn = Marshal.AllocCoTaskMem(32);
					Marshal.GetNativeVariantForObject((ushort)ch, pvaIn);
				}
				Guid g = VSConstants.VSStd2K;
				v.TopTarget.Exec(ref g, (uint)cmd, 0, pvaIn, IntPtr.Zero);
				Marshal.FreeCoTaskMem(pvaIn);
			}
		}

		// The command (and character) of the key at strKeys[i]; i moves to the key's last character
		private static Cmd2K NextKey(string strKeys, ref int i, out char ch)
		{
			ch = strKeys[i];
			int j = strKeys.IndexOf('>', i);
			if (ch != '<' || j < 0)
				return Cmd2K.TYPECHAR;
			string strName = strKeys.Substring(i + 1, j - i - 1);
			Cmd2K cmd;
			if (s_dKeys.TryGetValue(strName, out cmd))
			{
				i = j;
				return cmd;
			}
			if (strName == "lt")
				i = j;
			else if (strName.Length == 3 && strName.StartsWith("C-"))
			{
				ch = (char)(char.ToUpperInvariant(strName[2]) - '@');
				i = j;
			}
			return Cmd2K.TYPECHAR;
		}

		// Runs one of the package's menu commands (PkgCmdIDList); false if it has no such command
		public bool InvokeMenuCommand(int nID)
		{
			IMenuCommandService qMcs = ((System.IServiceProvider)m_qPackage).GetService(typeof(IMenuCommandService)) as IMenuCommandService;
			MenuCommand qCmd = qMcs.FindCommand(new CommandID(ViEmuGuids.guidViEmuTenCmdSet, nID));
			if (qCmd == null)
				return false;
			qCmd.Invoke();
			return true;
		}

		// Closes the package, as Visual Studio does at shutdown
		public void Shutdown()
		{
			((IVsPackage)m_qPackage).Close();
		}
	}

	// Posts work to a thread's dispatcher (Mono's Dispatcher has BeginInvoke, not Invoke)
	public sealed class DispatcherContext : SynchronizationContext
	{
		private readonly Dispatcher m_qDispatcher;

		public DispatcherContext(Dispatcher qDispatcher) { m_qDispatcher = qDispatcher; }

		public override void Post(SendOrPostCallback d, object state)
		{
			m_qDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => d(state)));
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			if (!m_qDispatcher.CheckAccess())
				throw new NotSupportedException("Send from another thread");
			d(state);
		}

		public override SynchronizationContext CreateCopy() { return this; }
	}
}
