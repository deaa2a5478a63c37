/*
 * Tests of how the package starts, shuts down and answers its menu commands, each built on the
 * shared HostTest host. A test calls Start with the buffer text, acts through the host's text
 * manager, view or menu commands, and then checks the Hub and the view. Where a test needs to see
 * what teardown undoes, such as the advised event sink and the view filters, it calls Shutdown
 * itself. The assembly attribute turns off parallel runs, so no two tests touch the Hub at once.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.TextManager.Interop;
using VSActions;
using VsHost;
using VSHub;
using Xunit;

// The Hub is a singleton
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public sealed class PackageTests : HostTest
	{
		/// <summary>
		/// Every test in this class starts on the one-line buffer "hello\n", and the expected texts
		/// below are measured from it.
		/// </summary>
		private void Start()
		{
			Start("hello\n");
		}

		[Fact]
		public void StartAdvisesTextManagerEventsAndInterceptsViewsUntilShutdown()
		{
			Start();
			TextManager qTextManager = m_qHost.m_qTextManager;
			// Start advises exactly one sink on the text manager's events, and Shutdown must bring
			// the count back to zero.
			Assert.Equal(1, qTextManager.m_qEvents.SinkCount);
			Interceptor qInt = Hub.Get().FindInterceptor((IVsTextView)m_qView);
			Assert.NotNull(qInt);
			// The interceptor must be the view's top command target so that it sees keys before
			// any other filter does.
			Assert.Same(qInt, m_qView.TopTarget);
			Shutdown();
			Assert.Equal(0, qTextManager.m_qEvents.SinkCount);
			Assert.Empty(m_qView.m_lFilters);
		}

		[Fact]
		public void EditorOptionChangesReachTheCoreFromTheStart()
		{
			Start();
			LANGPREFERENCES[] aLang = { new LANGPREFERENCES() { uTabSize = 8, uIndentSize = 2 } };
			// Only the language preferences array is passed. With an indent size of 2, ">>" shifts
			// the line by two spaces rather than by the tab size of 8, which shows that the core
			// took the change.
			m_qHost.m_qTextManager.SetUserPreferences(null, null, aLang, null);
			m_qHost.SendKeys(m_qView, ">>");
			Assert.Equal("  hello\n", m_qView.TextSnapshot.GetText());
		}

		[Fact]
		public void EnableDisableCommandTurnsTheEmulationOffAndOn()
		{
			Start();
			Assert.True(m_qHost.InvokeMenuCommand(PkgCmdIDList.cmdidEnableDisable));
			Assert.False(Hub.Get().IsViEmuEnabled());
			// With emulation off, "x" reaches the editor as typed text instead of deleting a
			// character.
			m_qHost.SendKeys(m_qView, "x");
			Assert.Equal("xhello\n", m_qView.TextSnapshot.GetText());
			Assert.True(m_qHost.InvokeMenuCommand(PkgCmdIDList.cmdidEnableDisable));
			Assert.True(Hub.Get().IsViEmuEnabled());
			// Turning emulation back on also saves the preference, which reads back as 1.
			Assert.Equal(1, SavedPreference(Preference.ViEmu_Enabled));
		}

		[Fact]
		public unsafe void ConfigFileCommandsTakeEffectAtStart()
		{
			File.WriteAllText(m_strConfigFile, "set nohlsearch\n\" a comment\nfrob\n");
			Start();
			// The stored preference still reads true while the core's hlsearch is 0, so the
			// config's set acts on the core without rewriting the preference.
			Assert.True(Hub.Get().GetPreference(Preference.HLSearch));
			Assert.Equal(0, Hub.Get().GetViCore()->hlsearch);
			Assert.True(Hub.Get().HadConfigFileError());
			Assert.Equal(m_strConfigFile + "(3): E492: Not an editor command: frob\n", m_qHost.OutputText);
			// The log is read only after Shutdown, so its path is captured while the Hub is still
			// up.
			string strLog = Hub.Get().GetAppDataFolder() + @"\ViEmu.log";
			Shutdown();
			Assert.Contains(m_strConfigFile + "(3): E492: Not an editor command: frob", File.ReadAllText(strLog));
		}

		[Fact]
		public void UnregisteredViewsInterceptorIsDisposed()
		{
			Start();
			Assert.NotNull(Hub.Get().FindInterceptor((IVsTextView)m_qView));
			m_qHost.CloseView(m_qView);
			Assert.Null(Hub.Get().FindInterceptor((IVsTextView)m_qView));
			Assert.Empty(m_qView.m_lFilters);
		}

		[Fact]
		public void SetKeybindingsCommandRemovesTheBindingsOfTheCoresCtrlKeys()
		{
			Start();
			Assert.True(m_qHost.InvokeMenuCommand(PkgCmdIDList.cmdidSetKeybindings));
			// Reads the bindings of a named command from the host's DTE command table.
			Func<string, object> Bindings = strName => m_qHost.m_qDte.Commands.Item(strName, 0).Bindings;
			Assert.Equal(new object[] { "Global::Shift+Ins", "Windows Forms Designer::Ctrl+V" }, Bindings("Edit.Paste"));
			Assert.Equal(new object[] { "Global::Ctrl+Shift+Z" }, Bindings("Edit.Redo"));
			Assert.Equal(new object[] { "Text Editor::Ctrl+K, Ctrl+D" }, Bindings("Edit.FormatDocument"));
			Assert.Equal(new object[] { "Global::Ctrl+C", "Global::Ctrl+Ins" }, Bindings("Edit.Copy"));
			Assert.False(Hub.Get().IsPendingSetKeybindings());
		}

		[Fact]
		public unsafe void SettingsAreSavedAndApplied()
		{
			Start();
			// The fourteen flags go in ApplySettings' fixed positional order. The effects checked
			// below are emulation off, clipboard write sync off, and two saved preferences with
			// the values 0 and 1.
			PackageCommands.ApplySettings(false, true, false, true, false, false, false, false, true, true, true, true, true, true);
			Assert.False(Hub.Get().IsViEmuEnabled());
			Assert.False(Hub.Get().GetClipboards()->syncwrite);
			Assert.Equal(0, SavedPreference(Preference.XorIncSearchHighlighting));
			Assert.Equal(1, SavedPreference(Preference.IncSearch));
		}
	}
}
