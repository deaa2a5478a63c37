/*
 * Handles the package's menu commands, and each handler runs its work inside Guard. Preference
 * changes go through SetPreference, which stores a value with the Hub and then notifies it. The
 * settings dialog's fourteen values map by index onto s_aSettingsPrefs, both when the dialog is
 * filled and when its result is applied. The keybinding command strips the IDE's bindings of the
 * Ctrl keys listed by Interceptor.GetKeystrokeCommands. The other handlers open pages, files or
 * folders through the shell, or switch the vi mode through the Hub.
 */
using System;
using System.Collections.Generic;
using Process = System.Diagnostics.Process;
using System.IO;
using EnvDTE;
using VSHub;

namespace VSActions
{
	// Handlers of the package's menu commands (PkgCmdIDList)
	public static class PackageCommands
	{
		public const string c_strSupportUrl = "http://www.product-site.example/support.html";
		public const string c_strPurchaseUrl = "http://www.product-site.example/purchase.html";
		public const string c_strWebsiteUrl = "http://www.product-site.example";
		public const string c_strCustomerAreaUrl = "http://www.vendor.example/customer-area";

		// The settings window's values, in the order of Settings.SetPrefValues
		private static readonly Preference[] s_aSettingsPrefs =
		{
			Preference.ViEmu_Enabled, Preference.IgnoreCapsLock, Preference.XorIncSearchHighlighting,
			Preference.BeepOnErrors, Preference.InsertVSMark, Preference.PreventReadOnlyWarning,
			Preference.UseVSSelection, Preference.WindowsWordWrap, Preference.TextMarkers,
			Preference.AutoVisualModeFromVSSel, Preference.IgnoreCase, Preference.SmartCase,
			Preference.HLSearch, Preference.IncSearch,
		};

		// A failing command is reported, never thrown back at the IDE
		private static void Guard(Action qAction)
		{
			// Any exception from qAction stops the rest of the command there. For example, if
			// OnSetKeybindings fails midway, its pending-keybindings flag is not cleared.
			try
			{
				qAction();
			}
			catch (Exception e)
			{
				ExceptionHandling.HandleException(e);
			}
		}

		// Saves a preference and applies it at once
		public static void SetPreference(Preference p, bool b)
		{
			// Both steps run on every call, even when b already equals the stored value.
			Hub.Get().WritePreference(p, b);
			Hub.Get().NotifyJustChangedPref(p, b);
		}

		public static string GetDocsFile()
		{
			// GetFullPath makes the combined path absolute, so an installation folder X gives
			// X\Docs\index.html. OnSettings and OnDocumentation both use this path.
			return Path.GetFullPath(Path.Combine(Hub.Get().GetInstallationFolder(), "Docs", "index.html"));
		}

		// Removes the IDE's bindings of the Ctrl keys the vi core handles, in the Text Editor and
		// Global scopes ("Text Editor::Ctrl+R, Ctrl+W" goes when Ctrl+R is ours)
		public static void OnSetKeybindings(object sender, EventArgs e)
		{
			Guard(() =>
			{
				// Names such as "Ctrl+R", which are matched against the first chord of each
				// binding.
				List<string> lKeys = new List<string>();
				foreach (ViEmuKeystrokeCommand k in Interceptor.GetKeystrokeCommands())
					lKeys.Add(k.Name);
				DTE qDTE = Hub.Get().GetEditorServices().GetDTE();
				// With no DTE nothing is unbound, but the pending flag below is still cleared.
				if (qDTE != null)
				{
					Commands qCommands = qDTE.Commands;
					int n = qCommands.Count;
					// The DTE Commands collection is indexed from 1, so i runs from 1 to Count
					// inclusive.
					for (int i = 1; i <= n; ++i)
					{
						Command qCmd = qCommands.Item(i, 0);
						// Commands with no bindings, or whose Bindings is not an object array, are
						// skipped.
						object[] aBindings = (qCmd != null) ? qCmd.Bindings as object[] : null;
						if (aBindings == null)
							continue;
						List<object> lKept = new List<object>();
						foreach (object o in aBindings)
						{
							if (!IsOurBinding(o as string, lKeys))
								lKept.Add(o);
						}
						// Bindings are written back only when at least one was dropped, so
						// untouched commands are left as they are.
						if (lKept.Count != aBindings.Length)
							qCmd.Bindings = lKept.ToArray();
					}
				}
				// Reached only if the loop finished without throwing, since Guard ends the lambda
				// at the first exception.
				Hub.Get().SetPendingSetKeybindings(false);
			});
		}

		private static bool IsOurBinding(string strBinding, List<string> lKeys)
		{
			// A binding has the form scope::keys, and one with no "::", or a null one, never
			// counts as ours.
			int iSep = (strBinding != null) ? strBinding.IndexOf("::") : -1;
			if (iSep < 0)
				return false;
			string strScope = strBinding.Substring(0, iSep);
			// Only the first chord is compared. "Global::Ctrl+Shift+R" gives "Ctrl+Shift+R", which
			// is not in the list, so it is kept. A binding of "Ctrl+D" in any scope other than
			// Text Editor or Global is also kept.
			string strFirstKey = strBinding.Substring(iSep + 2).Split(',')[0].Trim();
			return (strScope == "Text Editor" || strScope == "Global") && lKeys.Contains(strFirstKey);
		}

		public static void OnEnableDisable(object sender, EventArgs e)
		{
			// Reads the current enabled value and stores its inverse through SetPreference, which
			// also applies it.
			Guard(() => SetPreference(Preference.ViEmu_Enabled, !Hub.Get().GetPreference(Preference.ViEmu_Enabled)));
		}

		public static void OnSettings(object sender, EventArgs e)
		{
			Guard(() =>
			{
				// ab[i] holds the value for s_aSettingsPrefs[i], so the fourteen arguments below
				// follow that array's order.
				bool[] ab = Array.ConvertAll(s_aSettingsPrefs, p => Hub.Get().GetPreference(p));
				VTUIHelper.Settings qDlg = new VTUIHelper.Settings();
				qDlg.SetPrefValues(ab[0], ab[1], ab[2], ab[3], ab[4], ab[5], ab[6], ab[7], ab[8], ab[9], ab[10], ab[11], ab[12], ab[13]);
				qDlg.SetLicenseeName("");
				qDlg.SetDocsFile(GetDocsFile());
				// ShowDialog returns a nullable bool, and comparing with true treats both false
				// and null as a cancel. Nothing is saved in that case.
				if (qDlg.ShowDialog() == true)
				{
					ApplySettings(qDlg.GetPrefEnable(), qDlg.GetPrefIgnoreCapsLock(), qDlg.GetPrefDefaultWinClipboard(),
						qDlg.GetPrefBeep(), qDlg.GetPrefInsVSMark(), qDlg.GetPrefPreventReadOnly(), qDlg.GetPrefUseVSSel(),
						qDlg.GetPrefWinWordWrap(), qDlg.GetPrefTextMarkers(), qDlg.GetPrefAutoVisualMode(),
						qDlg.GetPrefIgnoreCase(), qDlg.GetPrefSmartCase(), qDlg.GetPrefHLSearch(), qDlg.GetPrefIncSearch());
				}
			});
		}

		// Saves and applies the settings window's values, in the order of Settings.SetPrefValues
		public static void ApplySettings(bool bEnable, bool bIgnoreCapsLock, bool bDefaultWinClipboard, bool bBeep,
			bool bInsVSMark, bool bPreventReadOnly, bool bUseVSSel, bool bWinWordWrap, bool bTextMarkers,
			bool bAutoVisualMode, bool bIgnoreCase, bool bSmartCase, bool bHLSearch, bool bIncSearch)
		{
			// Position i is paired with s_aSettingsPrefs[i]. The two arrays must keep the same
			// length and order, or values land on the wrong preference.
			bool[] ab = { bEnable, bIgnoreCapsLock, bDefaultWinClipboard, bBeep, bInsVSMark, bPreventReadOnly, bUseVSSel,
				bWinWordWrap, bTextMarkers, bAutoVisualMode, bIgnoreCase, bSmartCase, bHLSearch, bIncSearch };
			for (int i = 0; i < ab.Length; ++i)
				SetPreference(s_aSettingsPrefs[i], ab[i]);
		}

		/// <summary>
		/// Process.Start hands the URL to the shell, which opens the default browser, and any
		/// failure is reported by Guard.
		/// </summary>
		public static void OnSupport(object sender, EventArgs e) { Guard(() => Process.Start(c_strSupportUrl)); }
		public static void OnPurchase(object sender, EventArgs e) { Guard(() => Process.Start(c_strPurchaseUrl)); }
		/// <summary>
		/// The docs file, and the installation folder below, are also opened through the shell's
		/// default handler.
		/// </summary>
		public static void OnDocumentation(object sender, EventArgs e) { Guard(() => Process.Start(GetDocsFile())); }
		public static void OnWebsite(object sender, EventArgs e) { Guard(() => Process.Start(c_strWebsiteUrl)); }
		public static void OnCustomerArea(object sender, EventArgs e) { Guard(() => Process.Start(c_strCustomerAreaUrl)); }
		public static void OnOpenInstallDir(object sender, EventArgs e) { Guard(() => Process.Start(Hub.Get().GetInstallationFolder())); }
		public static void OnEnterLicense(object sender, EventArgs e) { Guard(() => new VTUIHelper.EnterLicense().ShowDialog()); }
		public static void OnEnterInsertMode(object sender, EventArgs e) { Guard(() => Hub.Get().EnterInsertMode()); }
		public static void OnEnterNormalMode(object sender, EventArgs e) { Guard(() => Hub.Get().EnterNormalMode()); }
		public static void OnEnterVisualMode(object sender, EventArgs e) { Guard(EnterVisualMode); }

		private static unsafe void EnterVisualMode()
		{
			// Visual mode needs a view, so with no active interceptor the command does nothing.
			Interceptor qInt = Hub.Get().GetActiveInterceptor();
			if (qInt != null)
				CommonFuncs.EnterVisualMode(Hub.Get().GetViCore(), qInt.GetBufAccess());
		}
	}
}
