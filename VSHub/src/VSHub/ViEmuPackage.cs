/*
 * On initialisation it starts the Hub, runs the Hub's license and trial check, and then binds each
 * menu command ID in the package's command set to its handler in PackageCommands. On disposal it
 * ends the Hub before the base package is torn down.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using VSActions;

namespace VSHub
{
	// The class Visual Studio loads: loaded with a solution or a code window, it starts the Hub and
	// registers the menu commands of PkgCmdIDList
	[PackageRegistration(UseManagedResourcesOnly = true)]
	[Guid(ViEmuGuids.guidViEmuPkgString)]
	[ProvideMenuResource("Menus.ctmenu", 1)]
	[ProvideAutoLoad(VSConstants.UICONTEXT.SolutionExists_string)]
	[ProvideAutoLoad(VSConstants.UICONTEXT.CodeWindow_string)]
	public sealed class ViEmuPackage : Package
	{
		protected override void Initialize()
		{
			// The base package must initialise first, since the GetService call below depends on
			// it.
			base.Initialize();
			Hub.Get().Initialize(this);
			// The license check runs after the Hub is initialised and before any command is
			// registered.
			Hub.Get().CheckLicenseAndTrial();
			OleMenuCommandService qMcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
			// Without the menu service the Hub still runs, but no menu command gets a handler.
			if (qMcs == null)
				return;
			AddCommand(qMcs, PkgCmdIDList.cmdidSetKeybindings, PackageCommands.OnSetKeybindings);
			AddCommand(qMcs, PkgCmdIDList.cmdidEnableDisable, PackageCommands.OnEnableDisable);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuSettings, PackageCommands.OnSettings);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuSupport, PackageCommands.OnSupport);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuPurchase, PackageCommands.OnPurchase);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuDoc, PackageCommands.OnDocumentation);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuWebsite, PackageCommands.OnWebsite);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuCustomerArea, PackageCommands.OnCustomerArea);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuOpenInstallDir, PackageCommands.OnOpenInstallDir);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuEnterLicense, PackageCommands.OnEnterLicense);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuEnterInputMode, PackageCommands.OnEnterInsertMode);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuEnterNormalMode, PackageCommands.OnEnterNormalMode);
			AddCommand(qMcs, PkgCmdIDList.cmdidViEmuEnterVisualMode, PackageCommands.OnEnterVisualMode);
		}

		private static void AddCommand(OleMenuCommandService qMcs, int nID, EventHandler qHandler)
		{
			// Each command is identified by the command-set GUID plus its numeric ID from
			// PkgCmdIDList.
			qMcs.AddCommand(new OleMenuCommand(qHandler, new CommandID(ViEmuGuids.guidViEmuTenCmdSet, nID)));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Terminate comes before Dispose, and both run only on an explicit dispose, never
				// when disposing is false.
				Hub.Get().Terminate();
				Hub.Get().Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
