using System;
using Microsoft.VisualStudio.TextManager.Interop;
using VsHost;
using VSHub;

namespace Example
{
	// Plays Visual Studio for the extension: starts it, opens a view on FILE, then, in order, types each
	// KEYS argument into the view, invokes each --cmd ID menu command and sets each --prefs editor option
	// (tab size, indent size, tabs or spaces) as the Options dialog does; prints what came of it.
	// Usage: Example.exe FILE [KEYS | --cmd ID | --prefs TAB INDENT tabs|spaces]...
	public static class Program
	{
		public static unsafe int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.Error.WriteLine("Usage: Example.exe FILE [KEYS | --cmd ID | --prefs TAB INDENT tabs|spaces]...");
				return 2;
			}
			Host qHost = new Host();
			View v = qHost.OpenView(args[0]);
			for (int i = 1; i < args.Length; ++i)
			{
				if (args[i] == "--cmd" && i + 1 < args.Length)
				{
					int nID = int.Parse(args[++i]);
					if (!qHost.InvokeMenuCommand(nID))
						Console.Error.WriteLine("No menu command " + nID);
				}
				else if (args[i] == "--prefs" && i + 3 < args.Length)
				{
					LANGPREFERENCES[] aLang = { new LANGPREFERENCES() { uTabSize = uint.Parse(args[i + 1]), uIndentSize = uint.Parse(args[i + 2]), fInsertTabs = (args[i + 3] == "tabs") ? 1u : 0u } };
					qHost.m_qTextManager.SetUserPreferences(null, null, aLang, null);
					i += 3;
				}
				else
					qHost.SendKeys(v, args[i]);
			}
			int nLine, nCol;
			v.GetCaretPos(out nLine, out nCol);
			Console.WriteLine("--- text:");
			Console.Write(v.TextSnapshot.GetText());
			Console.WriteLine("--- caret (1-based): line " + (nLine + 1) + ", column " + (nCol + 1));
			Console.WriteLine("--- mode: " + Hub.Get().GetViMode() + " \"" + CommonFuncs.GetModeString(Hub.Get().GetViCore()) + "\"");
			Console.WriteLine("--- status bar: " + qHost.StatusText);
			Console.WriteLine("--- enabled: " + Hub.Get().IsViEmuEnabled());
			Console.WriteLine("--- DTE commands: " + string.Join(" | ", qHost.Commands));
			Console.WriteLine("--- output pane:");
			Console.Write(qHost.OutputText);
			qHost.Shutdown();
			return 0;
		}
	}
}
