/*
 * Tests of the trial period, licence key handling and preferences kept between starts, run against
 * the HostTest host. The constructor takes a copy of the stamp file and the registry value. It
 * also clears the static CommonFuncs flags, which would otherwise carry results over from an
 * earlier test. Dispose puts both stamps back and removes any stored licence key.
 * StartWithTrialBegun writes a stamp dated a chosen number of days back, so a test can place
 * itself at any day of the trial before Start runs the check.
 */
using System;
using System.IO;
using Microsoft.Win32;
using NGBridge;
using VSActions;
using VSHub;
using Xunit;

namespace Tests
{
	// The licence, the trial check that runs at each start and the preferences kept between starts.
	// The trial's stamp is put back as it was.
	public sealed class TrialAndLicenceTests : HostTest
	{
		private readonly string m_strStampFile = Module1.GetTrialFilePath();
		private readonly string m_strSavedStampFile;
		/// <summary>
		/// This is null when the value is absent, and Dispose then has nothing to restore.
		/// </summary>
		private readonly object m_qSavedStampKey = Registry.GetValue(@"HKEY_CURRENT_USER\" + Module1.GetTrialRegistryKey(), "", null);

		public TrialAndLicenceTests()
		{
			m_strSavedStampFile = File.Exists(m_strStampFile) ? File.ReadAllText(m_strStampFile) : null;
			CommonFuncs.TrialAboutToExpire = CommonFuncs.TrialExpired = CommonFuncs.WrongLicense = false;
		}

		public override void Dispose()
		{
			base.Dispose();
			// The file is deleted first, so a file a test created leaves nothing behind when there
			// was no earlier copy.
			File.Delete(m_strStampFile);
			if (m_strSavedStampFile != null)
				File.WriteAllText(m_strStampFile, m_strSavedStampFile);
			// The false argument lets the delete pass quietly when the key is already gone.
			Registry.CurrentUser.DeleteSubKeyTree(Module1.GetTrialRegistryKey(), false);
			if (m_qSavedStampKey != null)
				Registry.SetValue(@"HKEY_CURRENT_USER\" + Module1.GetTrialRegistryKey(), "", m_qSavedStampKey);
			new LicenseTools().RemoveLicenseKey("ViEmuVS");
		}

		private void StartWithTrialBegun(int nDaysAgo)
		{
			// For example, nDaysAgo 26 dates the stamp 26 days before today.
			DateTime d = DateTime.Today.AddDays(-nDaysAgo);
			Module1.WriteTrialStamp(d.Day, d.Month, d.Year);
			Start("x\n");
		}

		[Fact]
		public void FreshTrialRunsAndRecordsItsStartInBothPlaces()
		{
			File.Delete(m_strStampFile);
			Registry.CurrentUser.DeleteSubKeyTree(Module1.GetTrialRegistryKey(), false);
			Start("x\n");
			DateTime today = DateTime.Today;
			uint uToday = Module1.PackDate(today.Day, today.Month, today.Year);
			// After a fresh start with neither stamp present, both stores must hold today's packed
			// date.
			Assert.Equal(uToday, Module1.ParseStamp(File.ReadAllText(m_strStampFile), 1));
			Assert.Equal(uToday, Module1.ReadTrialStamp());
			Assert.True(Module1.vep_CheckRun());
			Assert.False(CommonFuncs.TrialAboutToExpire);
			Assert.False(CommonFuncs.TrialExpired);
		}

		[Fact]
		public void TrialWarnsFromItsTwentyFifthDayAndExpiresAfterItsThirtieth()
		{
			// Day 26 falls inside the warning window but is not yet expired, while day 31 is past
			// the end.
			StartWithTrialBegun(26);
			Assert.True(CommonFuncs.TrialAboutToExpire);
			Assert.False(CommonFuncs.TrialExpired);
			Shutdown();
			// The static flag is reset here, so the second start's result is seen on its own.
			CommonFuncs.TrialAboutToExpire = false;
			StartWithTrialBegun(31);
			Assert.True(CommonFuncs.TrialExpired);
			Assert.False(Module1.vep_CheckRun());
		}

		[Fact]
		public void EarlierOfTheTwoStampsCounts()
		{
			StartWithTrialBegun(40);
			Shutdown();
			DateTime d = DateTime.Today;
			// Only the file gets today's date, while the registry keeps the 40-day-old stamp. The
			// trial still counts as expired, so the earlier date wins.
			File.WriteAllText(m_strStampFile, Module1.FormatStamp(d.Day, d.Month, d.Year, 1));
			CommonFuncs.TrialExpired = false;
			Start("x\n");
			Assert.True(CommonFuncs.TrialExpired);
		}

		[Fact]
		public void LicenceEntryRefusesAnyKeyAndAStoredKeyIsAWrongLicence()
		{
			var t = new LicenseTools();
			bool bRightKey = true;
			// The key is refused and the ref flag is cleared, yet SaveLicenseKey still stores it,
			// so the start can be seen treating it as wrong.
			Assert.False(t.EditBoxHasLicenseKey("John Doe\nABCD-EFGH-IJKL-MNOP", "ViEmu for Visual Studio", ref bRightKey));
			Assert.False(bRightKey);
			Assert.False(t.LooksLikeLicense("John Doe\nABCD-EFGH-IJKL-MNOP", "ViEmu for Visual Studio"));
			Assert.True(t.SaveLicenseKey("John Doe\nABCD-EFGH-IJKL-MNOP", "ViEmuVS", "ViEmu for Visual Studio"));
			Start("x\n");
			Assert.True(CommonFuncs.WrongLicense);
			Assert.False(LicenseTools.LK_valid_license);
			Assert.True(t.RemoveLicenseKey("ViEmuVS"));
			// A second removal returns false because the key is already gone.
			Assert.False(t.RemoveLicenseKey("ViEmuVS"));
		}

		[Fact]
		public unsafe void SettingsPreferenceIsReadBackAtTheNextStartAndAppliedToTheCore()
		{
			Start("x\n");
			// The preferences are saved here and read back at the next Start, after the Shutdown.
			PackageCommands.ApplySettings(true, true, true, true, false, false, false, false, true, true, false, true, true, true);
			Shutdown();
			Start("x\n");
			Assert.False(Hub.Get().GetPreference(Preference.IgnoreCase));
			// After the reload, the flag at this byte offset into the core must read false,
			// alongside smartcase reading true.
			Assert.False(*(bool*)((byte*)Hub.Get().GetViCore() + 4634));
			Assert.True(Hub.Get().GetViCore()->smartcase);
		}
	}
}
