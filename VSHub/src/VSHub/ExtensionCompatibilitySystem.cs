/*
 * Finds out which of two third-party extensions are installed and collects what is needed to work
 * alongside them. Initialize takes the editor services from the Hub and then runs three steps in a
 * fixed order. First it sets the presence flags from the enabled extensions' header names. Next it
 * reads the startup suggestions setting, and then it gathers commands. The last two steps check
 * the presence flags, so detection has to run first. The getters only return this cached state,
 * and both command lists stay null unless the second extension was found.
 */
using EnvDTE;
using Microsoft.VisualStudio.ExtensionManager;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace VSHub
{
	// Detects the third-party extensions that ViEmu has to cooperate with (Visual Assist, ReSharper)
	public sealed class ExtensionCompatibilitySystem
	{
		private EditorServices m_qEditorServices;
		private bool m_bReSharperPresent;
		private Guid m_guidResharperCmds;
		private List<Guid> m_lstGuidsResharperCmds;
		private List<Command> m_lstResharperCmds;
		private bool m_bVisualAssistPresent;
		private bool m_bSuggestionsActiveAtStartup;
		private bool m_bVAssistSuggestionsActive;
		private bool m_bFirstToggle;

		public void TryDetectThirdPartyExtensions()
		{
			IVsExtensionManager qMgr = m_qEditorServices.GetExtensionManager();
			if (qMgr != null)
			{
				foreach (IInstalledExtension qExt in qMgr.GetEnabledExtensions())
				{
					IExtensionHeader qExtHeader = qExt.Header;
					// The name must match exactly under the current culture, so an extension with
					// any other header name is not detected.
					if (String.Compare(qExtHeader.Name, "ReSharper") == 0)
					{
						m_bReSharperPresent = true;
					}
					else if (String.Compare(qExtHeader.Name, "Visual Assist X") == 0)
					{
						m_bVisualAssistPresent = true;
					}
				}
			}
		}
		public bool IsVisualAssistPresent()
		{
			return m_bVisualAssistPresent;
		}
		public bool GetVAssistSuggestionsActiveAtStartup()
		{
			return m_bSuggestionsActiveAtStartup;
		}
		public void ActivateVAssistSuggestions()
		{
		}
		public void DeactivateVAssistSuggestions()
		{
		}
		public bool GetVAssistSuggestionsActive()
		{
			return m_bVAssistSuggestionsActive;
		}
		public bool IsVisualAssistCommandReady()
		{
			return true;
		}
		public bool IsResharperPresent()
		{
			return m_bReSharperPresent;
		}
		public List<Guid> GetResharperCmdsGuidsList()
		{
			return m_lstGuidsResharperCmds;
		}
		public List<Command> GetResharperCmds()
		{
			return m_lstResharperCmds;
		}
		private void CheckVAssistSuggestionsActiveAtStartup()
		{
			object obj;
			RegistryKey qVAssistRootKey = null;
			try
			{
				obj = null;
				if (m_bVisualAssistPresent)
				{
					// This registry key is only opened when the first extension was found, so both
					// suggestion flags keep false otherwise.
					qVAssistRootKey = Registry.CurrentUser.OpenSubKey("Software\\Whole Tomato\\Visual Assist X\\VANet10");
					if (qVAssistRootKey != null)
					{
						obj = qVAssistRootKey.GetValue("MakeSuggestions");
						if (obj != null)
						{
							// The value is expected to be binary data, and a nonzero first byte
							// means suggestions are on; a wrong type or an empty array throws, and
							// the empty catch leaves both flags as they were.
							byte[] data = (byte[])obj;
							bool qSuggestionsActive = Convert.ToBoolean(data[0]);
							m_bSuggestionsActiveAtStartup = qSuggestionsActive;
							m_bVAssistSuggestionsActive = qSuggestionsActive;
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}
		private void GrabResharperCommands()
		{
			if (m_bReSharperPresent)
			{
				m_lstGuidsResharperCmds = new List<Guid>();
				m_lstResharperCmds = new List<Command>();
				DTE qDTE = m_qEditorServices.GetDTE();
				if (qDTE != null)
				{
					Commands qCommands = qDTE.Commands; int iCmdCount = qCommands.Count;
					// The DTE Commands collection is indexed from 1.
					for (int i = 1; i < iCmdCount; i++)
					{
						Command qCmd = qCommands.Item(i, 0);
						if (qCmd != null)
						{
							// Any command whose name contains the extension name in any case is
							// kept, while its command-set GUID is added only once, so the GUID
							// list holds distinct groups.
							if (qCmd.Name.IndexOf("ReSharper", StringComparison.OrdinalIgnoreCase) != -1)
							{
								m_lstResharperCmds.Add(qCmd);
								Guid qGuid = new Guid(qCmd.Guid);
								if (m_lstGuidsResharperCmds.IndexOf(qGuid) == -1)
								{
									m_lstGuidsResharperCmds.Add(qGuid);
								}
							}
						}
					}
				}
			}
		}
		public void Initialize()
		{
			m_qEditorServices = Hub.Get().GetEditorServices();
			TryDetectThirdPartyExtensions();
			CheckVAssistSuggestionsActiveAtStartup();
			GrabResharperCommands();
		}
	}
}
