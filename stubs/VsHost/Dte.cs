// Stand-in for Visual Studio's automation model (EnvDTE): a few named commands with their key
// bindings, command events, and ExecuteCommand, which records every command run (name and
// arguments), raises BeforeExecute to the matching command events and does the command's work on the
// active view: undo/redo, line break, outlining, window split, save, close, open, bookmark.
// Called members only; the others throw NotImplementedException.
using System;
using System.Collections;
using System.Collections.Generic;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Cmd2K = Microsoft.VisualStudio.VSConstants.VSStd2KCmdID;
using Cmd97 = Microsoft.VisualStudio.VSConstants.VSStd97CmdID;

namespace VsHost
{
	public sealed class Dte : DTE, Commands, Events
	{
		private readonly Host m_qHost;
		private readonly List<Cmd> m_lCommands = new List<Cmd>();
		private readonly List<CmdEvents> m_lEvents = new List<CmdEvents>();
		public readonly List<string> m_lExecuted = new List<string>();

		public Dte(Host qHost)
		{
			m_qHost = qHost;
			Guid g97 = VSConstants.GUID_VSStandardCommandSet97, g2K = VSConstants.VSStd2K;
			Add("Edit.Undo", g97, (int)Cmd97.Undo, "Global::Ctrl+Z", "Global::Alt+Bkspce");
			Add("Edit.Redo", g97, (int)Cmd97.Redo, "Global::Ctrl+Y", "Global::Ctrl+Shift+Z");
			Add("Edit.Copy", g97, (int)Cmd97.Copy, "Global::Ctrl+C", "Global::Ctrl+Ins");
			Add("Edit.Paste", g97, (int)Cmd97.Paste, "Global::Ctrl+V", "Global::Shift+Ins", "Windows Forms Designer::Ctrl+V");
			Add("Edit.Find", g97, (int)Cmd97.Find, "Global::Ctrl+F");
			Add("Edit.MakeLowercase", g2K, (int)Cmd2K.SELLOWCASE, "Text Editor::Ctrl+U");
			Add("Edit.FormatDocument", g2K, (int)Cmd2K.FORMATDOCUMENT, "Text Editor::Ctrl+E, Ctrl+D", "Text Editor::Ctrl+K, Ctrl+D");
			Add("Edit.BreakLine", g2K, (int)Cmd2K.RETURN, "Text Editor::Enter");
			Add("Edit.HideSelection", g2K, (int)Cmd2K.OUTLN_HIDE_SELECTION, "Text Editor::Ctrl+M, Ctrl+H");
			Add("Edit.StopHidingCurrent", g2K, (int)Cmd2K.OUTLN_STOP_HIDING_CURRENT, "Text Editor::Ctrl+M, Ctrl+U");
			Add("Edit.ToggleOutliningExpansion", g2K, (int)Cmd2K.OUTLN_TOGGLE_CURRENT, "Text Editor::Ctrl+M, Ctrl+M");
			Add("Edit.CollapseToDefinitions", g2K, (int)Cmd2K.OUTLN_COLLAPSE_TO_DEF, "Text Editor::Ctrl+M, Ctrl+O");
			Add("Edit.ToggleAllOutlining", g2K, (int)Cmd2K.OUTLN_TOGGLE_ALL, "Text Editor::Ctrl+M, Ctrl+L");
			Add("Edit.ToggleBookmark", g2K, (int)Cmd2K.TOGGLETEMPBOOKMARK, "Text Editor::Ctrl+K, Ctrl+K");
			Add("Edit.OpenFile", g97, (int)Cmd97.FileOpen, "Global::Ctrl+O");
			Add("File.SaveSelectedItems", g97, (int)Cmd97.SaveProjectItem, "Global::Ctrl+S");
			Add("File.Close", g97, (int)Cmd97.FileClose);
			Add("Window.Split", g97, (int)Cmd97.Split);
			Add("View.Output", g97, (int)Cmd97.OutputWindow, "Global::Ctrl+Alt+O");
		}

		private void Add(string strName, Guid g, int nID, params object[] aBindings)
		{
			m_lCommands.Add(new Cmd(strName, g, nID, aBindings));
		}

		public Commands Commands { get { return this; } }
		public Events Events { get { return this; } }
		/// <summary>
		/// Count covers only the commands added in the constructor, unlike Visual Studio, whose
		/// Commands collection lists every registered command.
		/// </summary>
		public int Count { get { return m_lCommands.Count; } }

		// By 1-based index or by name
		public Command Item(object index, int nID)
		{
			return (index is int) ? m_lCommands[(int)index - 1] : m_lCommands.Find(c => c.Name == (string)index);
		}

		public CommandEvents get_CommandEvents(string strGuid, int nID)
		{
			CmdEvents e = new CmdEvents(new Guid(strGuid ?? Guid.Empty.ToString()), nID);
			m_lEvents.Add(e);
			return e;
		}

		public void ExecuteCommand(string strName, string strArgs)
		{
			// The m_lExecuted log is extra to this stub; the DTE interface keeps no record of
			// executed commands.
			m_lExecuted.Add(String.IsNullOrEmpty(strArgs) ? strName : strName + " " + strArgs);
			Cmd qCmd = (Cmd)Item(strName, 0);
			if (qCmd == null)
				throw new ArgumentException("Command \"" + strName + "\" is not valid.");
			bool bCancel = false;
			foreach (CmdEvents e in m_lEvents.ToArray())
				e.RaiseBeforeExecute(qCmd, strArgs, ref bCancel);
			if (bCancel)
				return;
			View v = m_qHost.ActiveView;
			if (v == null && strName != "Edit.OpenFile" && strName != "View.Output")
				throw new InvalidOperationException("Command \"" + strName + "\" is not available.");
			// Edit.Copy, Edit.Paste, Edit.Find, Edit.MakeLowercase, Edit.FormatDocument and
			// View.Output match no case. They only raise BeforeExecute and change nothing, unlike
			// Visual Studio, which runs them.
			switch (strName)
			{
				case "Edit.Undo": v.m_qBuffer.m_qUndoManager.UndoTo(null); break;
				case "Edit.Redo": v.m_qBuffer.m_qUndoManager.RedoTo(null); break;
				case "Edit.BreakLine": m_qHost.SendKeys(v, "<CR>"); break;
				case "Edit.HideSelection":
					SnapshotSpan span = v.SelectionSpan;
					if (!span.IsEmpty)
					{
						v.m_lRegions.Add(new Region(span));
						v.MoveCaret(span.Start);
					}
					break;
				case "Edit.StopHidingCurrent": v.m_lRegions.Remove(RegionAtCaret(v)); break;
				case "Edit.ToggleOutliningExpansion":
					Region r = RegionAtCaret(v);
					if (r != null)
						r.m_bCollapsed = !r.m_bCollapsed;
					break;
				case "Edit.CollapseToDefinitions": v.m_lRegions.ForEach(x => x.m_bCollapsed = true); break;
				case "Edit.ToggleAllOutlining":
					bool bCollapse = !v.m_lRegions.Exists(x => x.m_bCollapsed);
					v.m_lRegions.ForEach(x => x.m_bCollapsed = bCollapse);
					break;
				case "Edit.ToggleBookmark":
					int nLine = v.CaretPoint.GetContainingLine().LineNumber;
					if (!v.m_qBuffer.m_lBookmarks.Remove(nLine))
						v.m_qBuffer.m_lBookmarks.Add(nLine);
					break;
				case "Edit.OpenFile": m_qHost.OpenView(strArgs.Trim('"')); break;
				case "File.SaveSelectedItems": v.m_qBuffer.Save(); break;
				case "File.Close": m_qHost.CloseView(m_qHost.WindowOf(v).m_qPrimary); break;
				case "Window.Split": m_qHost.ToggleSplit(v); break;
			}
		}

		// The innermost region at the caret
		private static Region RegionAtCaret(View v)
		{
			Region qFound = null;
			foreach (Region r in v.m_lRegions)
			{
				SnapshotSpan span = r.Span;
				if (span.Start <= v.CaretPoint && v.CaretPoint <= span.End && (qFound == null || span.Length < qFound.Span.Length))
					qFound = r;
			}
			return qFound;
		}

		public IEnumerator GetEnumerator() { throw Shell.NI(); }
		public void Quit() { throw Shell.NI(); }
		public object GetObject(string a) { throw Shell.NI(); }
		public Window OpenFile(string a, string b) { throw Shell.NI(); }
		public wizardResult LaunchWizard(string a, ref object[] b) { throw Shell.NI(); }
		public string SatelliteDllPath(string a, string b) { throw Shell.NI(); }
		public string Name { get { throw Shell.NI(); } }
		public string FileName { get { throw Shell.NI(); } }
		public string Version { get { throw Shell.NI(); } }
		public object CommandBars { get { throw Shell.NI(); } }
		public EnvDTE.Windows Windows { get { throw Shell.NI(); } }
		public AddIns AddIns { get { throw Shell.NI(); } }
		public Window MainWindow { get { throw Shell.NI(); } }
		public Window ActiveWindow { get { throw Shell.NI(); } }
		public vsDisplay DisplayMode { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public Solution Solution { get { throw Shell.NI(); } }
		public Properties get_Properties(string a, string b) { throw Shell.NI(); }
		public SelectedItems SelectedItems { get { throw Shell.NI(); } }
		public string CommandLineArguments { get { throw Shell.NI(); } }
		public bool get_IsOpenFile(string a, string b) { throw Shell.NI(); }
		public int LocaleID { get { throw Shell.NI(); } }
		public WindowConfigurations WindowConfigurations { get { throw Shell.NI(); } }
		public Documents Documents { get { throw Shell.NI(); } }
		public Document ActiveDocument { get { throw Shell.NI(); } }
		public Globals Globals { get { throw Shell.NI(); } }
		public StatusBar StatusBar { get { throw Shell.NI(); } }
		public string FullName { get { throw Shell.NI(); } }
		public bool UserControl { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public ObjectExtenders ObjectExtenders { get { throw Shell.NI(); } }
		public Find Find { get { throw Shell.NI(); } }
		public vsIDEMode Mode { get { throw Shell.NI(); } }
		public ItemOperations ItemOperations { get { throw Shell.NI(); } }
		public UndoContext UndoContext { get { throw Shell.NI(); } }
		public Macros Macros { get { throw Shell.NI(); } }
		public object ActiveSolutionProjects { get { throw Shell.NI(); } }
		public DTE MacrosIDE { get { throw Shell.NI(); } }
		public string RegistryRoot { get { throw Shell.NI(); } }
		public DTE Application { get { throw Shell.NI(); } }
		public ContextAttributes ContextAttributes { get { throw Shell.NI(); } }
		public SourceControl SourceControl { get { throw Shell.NI(); } }
		public bool SuppressUI { get { throw Shell.NI(); } set { throw Shell.NI(); } }
		public Debugger Debugger { get { throw Shell.NI(); } }
		public string Edition { get { throw Shell.NI(); } }
		public void Add(string a, int b, ref object c) { throw Shell.NI(); }
		public void Raise(string a, int b, ref object c, ref object d) { throw Shell.NI(); }
		public void CommandInfo(object a, out string b, out int c) { throw Shell.NI(); }
		public Command AddNamedCommand(AddIn a, string b, string c, string d, bool e, int f, ref object[] g, int h) { throw Shell.NI(); }
		public object AddCommandBar(string a, vsCommandBarType b, object c, int d) { throw Shell.NI(); }
		public void RemoveCommandBar(object a) { throw Shell.NI(); }
		public DTE Parent { get { throw Shell.NI(); } }
		public SelectionEvents SelectionEvents { get { throw Shell.NI(); } }
		public SolutionEvents SolutionEvents { get { throw Shell.NI(); } }
		public BuildEvents BuildEvents { get { throw Shell.NI(); } }
		public FindEvents FindEvents { get { throw Shell.NI(); } }
		public DTEEvents DTEEvents { get { throw Shell.NI(); } }
		public ProjectItemsEvents SolutionItemsEvents { get { throw Shell.NI(); } }
		public ProjectItemsEvents MiscFilesEvents { get { throw Shell.NI(); } }
		public DebuggerEvents DebuggerEvents { get { throw Shell.NI(); } }
		public DTE DTE { get { throw Shell.NI(); } }
		public CommandBarEvents get_CommandBarEvents(object a) { throw Shell.NI(); }
		public WindowEvents get_WindowEvents(Window a) { throw Shell.NI(); }
		public OutputWindowEvents get_OutputWindowEvents(string a) { throw Shell.NI(); }
		public TaskListEvents get_TaskListEvents(string a) { throw Shell.NI(); }
		public DocumentEvents get_DocumentEvents(Document a) { throw Shell.NI(); }
		public TextEditorEvents get_TextEditorEvents(TextDocument a) { throw Shell.NI(); }
	}

	public sealed class Cmd : Command
	{
		private object[] m_aBindings;

		public Cmd(string strName, Guid g, int nID, object[] aBindings)
		{
			Name = strName;
			Guid = g.ToString("B").ToUpperInvariant();
			ID = nID;
			m_aBindings = aBindings;
		}

		public string Name { get; private set; }
		public string Guid { get; private set; }
		public int ID { get; private set; }
		// Binding strings such as "Text Editor::Ctrl+M, Ctrl+M"
		public object Bindings
		{
			get { return m_aBindings.Clone(); }
			set { m_aBindings = (value as object[]) ?? new object[] { value }; }
		}
		public object AddControl(object a, int b) { throw Shell.NI(); }
		public void Delete() { throw Shell.NI(); }
		public Commands Collection { get { throw Shell.NI(); } }
		public DTE DTE { get { throw Shell.NI(); } }
		public bool IsAvailable { get { throw Shell.NI(); } }
		public string LocalizedName { get { throw Shell.NI(); } }
	}

	// The events of one command, of the commands of a group (ID 0) or of all commands (empty GUID)
	public sealed class CmdEvents : CommandEvents
	{
		private readonly Guid m_guid;
		private readonly int m_nID;

		public CmdEvents(Guid g, int nID) { m_guid = g; m_nID = nID; }

		public event _dispCommandEvents_BeforeExecuteEventHandler BeforeExecute;

		public void RaiseBeforeExecute(Cmd qCmd, string strArgs, ref bool bCancel)
		{
			bool bGroup = m_guid == Guid.Empty || m_guid == new Guid(qCmd.Guid);
			if (BeforeExecute != null && bGroup && (m_nID == 0 || m_nID == qCmd.ID))
				BeforeExecute(qCmd.Guid, qCmd.ID, strArgs, null, ref bCancel);
		}

		/// <summary>
		/// Subscribing to AfterExecute throws in this stub, unlike Visual Studio, which raises it
		/// after each command completes.
		/// </summary>
		public event _dispCommandEvents_AfterExecuteEventHandler AfterExecute { add { throw Shell.NI(); } remove { throw Shell.NI(); } }
	}
}
