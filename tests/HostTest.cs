/*
 * Base for the test classes: construction saves the user's preference registry values and the
 * config file, then deletes both so each test runs on defaults. Start writes the text to a
 * temporary file and opens it in a new Host. Keys, Text and Caret drive and read that view, so
 * Start must come first. Dispose shuts the host down, removes what the test left behind and writes
 * the saved values back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using VsHost;
using VSHub;

namespace Tests
{
	// The package started in the stand-in host on a file, with default preferences; the preferences
	// and files a test changes are put back afterwards
	public abstract class HostTest : IDisposable
	{
		private readonly Dictionary<string, object> m_dSavedPrefs = new Dictionary<string, object>();
		protected readonly string m_strFile = Path.GetTempFileName();
		protected readonly string m_strConfigFile = Hub.Get().GetConfigFilePath();
		private readonly string m_strSavedConfig;
		/// <summary>
		/// Read before any test runs, so Dispose knows whether to delete only the preferences key
		/// or the whole parent key that the run itself created.
		/// </summary>
		private readonly bool m_bHadVendorKey = Registry.CurrentUser.OpenSubKey(@"Software\Dranoto") != null;
		protected Host m_qHost;
		protected View m_qView;

		protected HostTest()
		{
			using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CommonFuncs.c_strPreferencesKey))
			{
				// With no preferences key, k is null and an empty array keeps the loop from
				// reading it.
				foreach (string strName in (k != null) ? k.GetValueNames() : new string[0])
					m_dSavedPrefs[strName] = k.GetValue(strName);
			}
			// The false argument lets this pass when the key is absent.
			Registry.CurrentUser.DeleteSubKeyTree(CommonFuncs.c_strPreferencesKey, false);
			// Null means there was no config file to restore, so Dispose then only deletes it.
			m_strSavedConfig = File.Exists(m_strConfigFile) ? File.ReadAllText(m_strConfigFile) : null;
			File.Delete(m_strConfigFile);
		}

		protected void Start(string strText)
		{
			File.WriteAllText(m_strFile, strText);
			m_qHost = new Host();
			m_qView = m_qHost.OpenView(m_strFile);
		}

		protected void Shutdown()
		{
			m_qHost.Shutdown();
			m_qHost = null;
		}

		protected void Keys(string strKeys)
		{
			m_qHost.SendKeys(m_qView, strKeys);
		}

		protected string Text { get { return m_qView.TextSnapshot.GetText(); } }

		// The caret as "line,column", zero-based
		protected string Caret
		{
			get
			{
				int nLine, nCol;
				m_qView.GetCaretPos(out nLine, out nCol);
				return nLine + "," + nCol;
			}
		}

		protected static object SavedPreference(Preference p)
		{
			return Registry.GetValue(@"HKEY_CURRENT_USER\" + CommonFuncs.c_strPreferencesKey, p.ToString(), null);
		}

		public virtual void Dispose()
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
				// The key was deleted just above, so CreateSubKey makes it again before the saved
				// values go back in.
				using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CommonFuncs.c_strPreferencesKey))
				{
					foreach (KeyValuePair<string, object> kv in m_dSavedPrefs)
						k.SetValue(kv.Key, kv.Value);
				}
			}
		}
	}
}
