// Stand-in for Visual Studio's text manager (IVsTextManager): the active view, the editor's user
// preferences (kept in fields), and the view registration events that it raises to the sinks advised
// through its connection point. Also the connection point used by the text manager and text buffers.
// Called members only; the others throw NotImplementedException.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VsHost
{
	public sealed class TextManager : IVsTextManager, IConnectionPointContainer
	{
		public readonly ConnectionPoint<IVsTextManagerEvents> m_qEvents = new ConnectionPoint<IVsTextManagerEvents>();
		public View m_qActiveView;
		public VIEWPREFERENCES m_ViewPrefs;
		public LANGPREFERENCES m_LangPrefs = new LANGPREFERENCES() { uTabSize = 4, uIndentSize = 4 };

		/// <summary>
		/// An unknown interface gives null here, with no error, where an OLE container fails with
		/// CONNECT_E_NOCONNECTION.
		/// </summary>
		public void FindConnectionPoint(ref Guid g, out IConnectionPoint qCP)
		{
			qCP = (g == typeof(IVsTextManagerEvents).GUID) ? m_qEvents : null;
		}

		/// <summary>
		/// Only raises OnRegisterView: the view is not kept and qBuffer is ignored, so nothing can
		/// enumerate it later.
		/// </summary>
		public int RegisterView(IVsTextView qView, IVsTextBuffer qBuffer)
		{
			m_qEvents.Raise(s => s.OnRegisterView(qView));
			return VSConstants.S_OK;
		}

		public int UnregisterView(IVsTextView qView)
		{
			m_qEvents.Raise(s => s.OnUnregisterView(qView));
			return VSConstants.S_OK;
		}

		public int GetActiveView(int fMustHaveFocus, IVsTextBuffer qBuffer, out IVsTextView qView)
		{
			qView = m_qActiveView;
			return (qView != null) ? VSConstants.S_OK : VSConstants.E_FAIL;
		}

		/// <summary>
		/// aFrame and aColor are ignored, and one set of language preferences serves every
		/// language, keeping only the caller's guidLang.
		/// </summary>
		public int GetUserPreferences(VIEWPREFERENCES[] aView, FRAMEPREFERENCES[] aFrame, LANGPREFERENCES[] aLang, FONTCOLORPREFERENCES[] aColor)
		{
			if (aView != null)
				aView[0] = m_ViewPrefs;
			if (aLang != null)
			{
				Guid guidLang = aLang[0].guidLang;
				aLang[0] = m_LangPrefs;
				aLang[0].guidLang = guidLang;
			}
			return VSConstants.S_OK;
		}

		public int SetUserPreferences(VIEWPREFERENCES[] aView, FRAMEPREFERENCES[] aFrame, LANGPREFERENCES[] aLang, FONTCOLORPREFERENCES[] aColor)
		{
			if (aView != null)
				m_ViewPrefs = aView[0];
			if (aLang != null)
				m_LangPrefs = aLang[0];
			m_qEvents.Raise(s => s.OnUserPreferencesChanged(aView, aFrame, aLang, aColor));
			return VSConstants.S_OK;
		}

		public void EnumConnectionPoints(out IEnumConnectionPoints a) { throw Shell.NI(); }
		public int EnumViews(IVsTextBuffer a, out IVsEnumTextViews b) { throw Shell.NI(); }
		public int CreateSelectionAction(IVsTextBuffer a, out IVsTextSelectionAction b) { throw Shell.NI(); }
		public int MapFilenameToLanguageSID(string a, out Guid b) { throw Shell.NI(); }
		public int GetRegisteredMarkerTypeID(ref Guid a, out int b) { throw Shell.NI(); }
		public int GetMarkerTypeInterface(int a, out IVsTextMarkerType b) { throw Shell.NI(); }
		public int GetMarkerTypeCount(out int a) { throw Shell.NI(); }
		public int SetFileChangeAdvise(string a, int b) { throw Shell.NI(); }
		public int SuspendFileChangeAdvise(string a, int b) { throw Shell.NI(); }
		public int NavigateToPosition(IVsTextBuffer a, ref Guid b, int c, int d) { throw Shell.NI(); }
		public int NavigateToLineAndColumn(IVsTextBuffer a, ref Guid b, int c, int d, int e, int f) { throw Shell.NI(); }
		public int GetBufferSccStatus(IVsUserData a, out int b) { throw Shell.NI(); }
		public int RegisterBuffer(IVsTextBuffer a) { throw Shell.NI(); }
		public int UnregisterBuffer(IVsTextBuffer a) { throw Shell.NI(); }
		public int EnumBuffers(out IVsEnumTextBuffers a) { throw Shell.NI(); }
		public int GetPerLanguagePreferences(LANGPREFERENCES[] a) { throw Shell.NI(); }
		public int SetPerLanguagePreferences(LANGPREFERENCES[] a) { throw Shell.NI(); }
		public int AttemptToCheckOutBufferFromScc(IVsUserData a, out int b) { throw Shell.NI(); }
		public int GetShortcutManager(out IVsShortcutManager a) { throw Shell.NI(); }
		public int RegisterIndependentView(object a, IVsTextBuffer b) { throw Shell.NI(); }
		public int UnregisterIndependentView(object a, IVsTextBuffer b) { throw Shell.NI(); }
		public int IgnoreNextFileChange(IVsTextBuffer a) { throw Shell.NI(); }
		public int AdjustFileChangeIgnoreCount(IVsTextBuffer a, int b) { throw Shell.NI(); }
		public int GetBufferSccStatus2(string a, out int b, out int c) { throw Shell.NI(); }
		public int AttemptToCheckOutBufferFromScc2(string a, out int b, out int c) { throw Shell.NI(); }
		public int EnumLanguageServices(out IVsEnumGUID a) { throw Shell.NI(); }
		public int EnumIndependentViews(IVsTextBuffer a, out IVsEnumIndependentViews b) { throw Shell.NI(); }
	}

	// A connection point for the sinks of one events interface
	public sealed class ConnectionPoint<T> : IConnectionPoint where T : class
	{
		private readonly Dictionary<uint, T> m_dSinks = new Dictionary<uint, T>();
		private uint m_uLastCookie;

		public int SinkCount { get { return m_dSinks.Count; } }

		/// <summary>
		/// A sink that lacks T throws InvalidCastException here, where OLE's Advise returns
		/// CONNECT_E_CANNOTCONNECT.
		/// </summary>
		public void Advise(object qSink, out uint uCookie)
		{
			uCookie = ++m_uLastCookie;
			m_dSinks[uCookie] = (T)qSink;
		}

		/// <summary>
		/// An unknown cookie is ignored silently, where OLE reports CONNECT_E_NOCONNECTION.
		/// </summary>
		public void Unadvise(uint uCookie) { m_dSinks.Remove(uCookie); }

		public void Raise(Action<T> qEvent)
		{
			foreach (T qSink in new List<T>(m_dSinks.Values))
				qEvent(qSink);
		}

		public void GetConnectionInterface(out Guid a) { throw Shell.NI(); }
		public void GetConnectionPointContainer(out IConnectionPointContainer a) { throw Shell.NI(); }
		public void EnumConnections(out IEnumConnections a) { throw Shell.NI(); }
	}
}
