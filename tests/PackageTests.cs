using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;
using VSActions;
using VsHost;
using VSHub;
using Xunit;

// The Hub is a singleton
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	// The package started in the stand-in host on a file, with default preferences; the preferences
	// and files a test changes are put back afterwards
	public sealed class PackageTests : IDisposable
	{
		private readonly Dictionary<string, object> m_dSavedPrefs = new Dictionary<string, object>();
		private readonly string m_strFile = Path.GetTempFileName();
		private readonly string m_strConfigFile = Hub.Get().GetConfigFilePath();
		private readonly string m_strSavedConfig;
		private readonly bool m_bHadVendorKey = Registry.CurrentUser.OpenSubKey(@"Software\Dranoto") != null;
		private Host m_qHost;
		private View m_qView;

		public PackageTests()
		{
			using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CommonFuncs.c_strPreferencesKey))
			{
				foreach (string strName in (k != null) ? k.GetValueNames() : new string[0])
					m_dSavedPrefs[strName] = k.GetValue(strName);
			}
			Registry.CurrentUser.DeleteSubKeyTree(CommonFuncs.c_strPreferencesKey, false);
			m_strSavedConfig = File.Exists(m_strConfigFile) ? File.ReadAllText(m_strConfigFile) : null;
			File.Delete(m_strConfigFile);
		}

		private void Start()
		{
			File.WriteAllText(m_strFile, "hello\n");
			m_qHost = new Host();
			m_qView = m_qHost.OpenView(m_strFile);
		}

		private void Shutdown()
		{
			m_qHost.Shutdown();
			m_qHost = null;
		}

		public void Dispose()
		{
			if (m_qHost != null)
				Shutdown();
			File.Delete(m_strFile);
			File.Delete(m_strConfigFile);
			if (m_strSavedConfig != null)
				File.WriteAllText(m_strConfigFile, m_strSavedConfig);
			Registry.CurrentUser.DeleteSubKeyTree(m_bHadVendorKey ? CommonFuncs.c_strPreferencesKey : @"Software\Dranoto", false);
			if (m_dSavedPrefs.Count > 0)
			{
				using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CommonFuncs.c_strPreferencesKey))
				{
					foreach (KeyValuePair<string, object> kv in m_dSavedPrefs)
						k.SetValue(kv.Key, kv.Value);
				}
			}
		}

		private static object SavedPreference(Preference p)
		{
			return Registry.GetValue(@"HKEY_CURRENT_USER\" + CommonFuncs.c_strPreferencesKey, p.ToString(), null);
		}

		[Fact]
		public void StartAdvisesTextManagerEventsAndInterceptsViewsUntilShutdown()
		{
			Start();
			TextManager qTextManager = m_qHost.m_qTextManager;
			Assert.Equal(1, qTextManager.m_qEvents.SinkCount);
			Interceptor qInt = Hub.Get().FindInterceptor((IVsTextView)m_qView);
			Assert.NotNull(qInt);
			Assert.Same(qInt, m_qView.TopTarget);
			Shutdown();
			Assert.Equal(0, qTextManager.m_qEvents.SinkCount);
			Assert.Empty(m_qView.m_lFilters);
		}

		[Fact]
		public void EnableDisableCommandTurnsTheEmulationOffAndOn()
		{
			Start();
			Assert.True(m_qHost.InvokeMenuCommand(PkgCmdIDList.cmdidEnableDisable));
			Assert.False(Hub.Get().IsViEmuEnabled());
			m_qHost.SendKeys(m_qView, "x");
			Assert.Equal("xhello\n", m_qView.TextSnapshot.GetText());
			Assert.True(m_qHost.InvokeMenuCommand(PkgCmdIDList.cmdidEnableDisable));
			Assert.True(Hub.Get().IsViEmuEnabled());
			Assert.Equal(1, SavedPreference(Preference.ViEmu_Enabled));
		}

		[Fact]
		public unsafe void ConfigFileCommandsTakeEffectAtStart()
		{
			File.WriteAllText(m_strConfigFile, "set nohlsearch\n");
			Start();
			Assert.True(Hub.Get().GetPreference(Preference.HLSearch));
			Assert.Equal(0, Hub.Get().GetViCore()->hlsearch);
			Assert.False(Hub.Get().HadConfigFileError());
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
			PackageCommands.ApplySettings(false, true, false, true, false, false, false, false, true, true, true, true, true, true);
			Assert.False(Hub.Get().IsViEmuEnabled());
			Assert.False(Hub.Get().GetClipboards()->syncwrite);
			Assert.Equal(0, SavedPreference(Preference.XorIncSearchHighlighting));
			Assert.Equal(1, SavedPreference(Preference.IncSearch));
		}
	}
}
