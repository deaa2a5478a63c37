/*
 * Joins one editor view's command filter chain and turns the standard editor commands it sees into
 * single keys for the vi interpreter. The constructor adds the filter, hands the next target to
 * the view's BufAccess, and sets the caret to match the core's mode. In Exec, a command that maps
 * to a key is passed to CommonFuncs.ProcessKey and swallowed, while all other commands go on to
 * the next target. Dispose removes the filter and drops the BufAccess, after which GetBufAccess
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VSHub
{
	// Sits in a view's command filter chain and hands the keys the editor receives to the vi core
	// while the emulation is enabled. Owns the view's BufAccess.
	public sealed class Interceptor : IOleCommandTarget, IDisposable
	{
		// Keys that the editor has no character for
		public const char KEY_ESC = '\uF700';
		/// <summary>
		/// These values come from the Unicode private use area, so they never collide with typed
		/// text, and the command line ignores anything at or above KEY_ESC.
		/// </summary>
		public const char KEY_LEFT = '\uF701';
		public const char KEY_RIGHT = '\uF702';
		public const char KEY_UP = '\uF703';
		public const char KEY_DOWN = '\uF704';
		public const char KEY_HOME = '\uF705';
		public const char KEY_END = '\uF706';
		public const char KEY_PAGEUP = '\uF707';
		public const char KEY_PAGEDOWN = '\uF708';
		public const char KEY_DELETE = '\uF709';

		private IVsTextView m_qViewAdapter;
		private IWpfTextView m_qView;
		/// <summary>
		/// The next handler in the chain, set by AddCommandFilter. Every QueryStatus, and every
		/// command not consumed here, goes to it.
		/// </summary>
		private IOleCommandTarget m_qNextTarget;
		private BufAccess m_qBufAccess;
		private Listener m_qListener;
		private bool m_bStale;
		private bool m_bFilterAdded;
		/// <summary>
		/// A counter rather than a flag, so a key handled while another is still in progress does
		/// not clear IsProcessingKey early.
		/// </summary>
		private int m_nProcessingKey;

		public Interceptor(IVsTextView qViewAdapter)
		{
			m_qViewAdapter = qViewAdapter;
			m_qView = Hub.Get().GetEditorServices().GetWpfTextView(qViewAdapter);
			m_qBufAccess = new BufAccess(this, qViewAdapter, m_qView);
			// Dispose removes the filter only if adding it succeeded here.
			if (ErrorHandler.Succeeded(qViewAdapter.AddCommandFilter(this, out m_qNextTarget)))
				m_bFilterAdded = true;
			// Must follow AddCommandFilter, which is the call that sets m_qNextTarget.
			m_qBufAccess.SetCmdTarget(m_qNextTarget);
			m_qBufAccess.EnableViEmuCaret(CommonFuncs.ViEmuEnabled);
			unsafe
			{
				// The caret shape is read from the shared core at creation (a block in normal
				// mode, for example), so a new view matches the current mode.
				m_qBufAccess.SetCaretType(CommonFuncs.GetCaretShapeForMode(Hub.Get().GetViCore()));
			}
		}

		public BufAccess GetBufAccess() { return m_qBufAccess; }
		public IWpfTextView GetView() { return m_qView; }
		public IVsTextView GetViewAdapter() { return m_qViewAdapter; }
		public Listener GetListener() { return m_qListener; }

		public void SetListener(Listener qListener)
		{
			m_qListener = qListener;
			m_qBufAccess.SetListener(qListener);
		}

		// The view is gone: no more keys are handled, and the Hub disposes this when idle
		public void SetStale()
		{
			m_bStale = true;
		}

		public bool IsProcessingKey()
		{
			return m_nProcessingKey > 0;
		}

		public void OnUserPreferencesChanged()
		{
			if (m_qBufAccess != null)
				m_qBufAccess.OnUserPreferencesChanged();
		}

		public void AboutToDestroy()
		{
			Dispose();
		}

		public void Dispose()
		{
			if (m_bFilterAdded)
			{
				m_qViewAdapter.RemoveCommandFilter(this);
				m_bFilterAdded = false;
			}
			if (m_qBufAccess != null)
				m_qBufAccess.Dispose();
			// Nulling the field makes GetBufAccess return null, which Listener checks before
			// notifying. A second Dispose does nothing.
			m_qBufAccess = null;
		}

		// The Ctrl keys the vi core handles; the IDE's bindings of these keys are removed so that
		// they reach the view as typed characters
		public static List<ViEmuKeystrokeCommand> GetKeystrokeCommands()
		{
			List<ViEmuKeystrokeCommand> l = new List<ViEmuKeystrokeCommand>();
			// The ten keys are built the same way each time, and the list is rebuilt on every
			// call.
			foreach (char ch in "BDEFRUVWY[")
			{
				ViEmuKeystrokeCommand k = new ViEmuKeystrokeCommand();
				k.Name = "Ctrl+" + ch;
				// A Ctrl+letter key sends the letter's code minus '@' (64): 'R' (82) gives 18, and
				// '[' (91) gives 27, the ASCII escape.
				k.Value = (uint)(ch - '@');
				k.uCode = (ch == '[') ? 0xDBu : (uint)ch;
				k.m_hasControl = true;
				l.Add(k);
			}
			return l;
		}

		// The key an editor command carries, or '\0'
		private static char KeyFromCommand(uint nCmdID, IntPtr pvaIn)
		{
			switch ((VSConstants.VSStd2KCmdID)nCmdID)
			{
				case VSConstants.VSStd2KCmdID.TYPECHAR:
					// TYPECHAR carries the character in a VARIANT, which is unboxed as an unsigned
					// 16-bit value and cast to char.
					char ch = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
					// Printable characters pass as they are. Control characters pass only if they
					// are one of the Ctrl keys above: Ctrl+W arrives as 23 and is kept, while
					// other codes give '\0' and go on to the editor.
					if (ch >= ' ')
						return ch;
					foreach (ViEmuKeystrokeCommand k in GetKeystrokeCommands())
					{
						if (k.Value == ch)
							return ch;
					}
					return '\0';
				case VSConstants.VSStd2KCmdID.RETURN: return '\r';
				case VSConstants.VSStd2KCmdID.BACKSPACE: return '\b';
				case VSConstants.VSStd2KCmdID.TAB: return '\t';
				case VSConstants.VSStd2KCmdID.CANCEL: return KEY_ESC;
				case VSConstants.VSStd2KCmdID.LEFT: return KEY_LEFT;
				case VSConstants.VSStd2KCmdID.RIGHT: return KEY_RIGHT;
				case VSConstants.VSStd2KCmdID.UP: return KEY_UP;
				case VSConstants.VSStd2KCmdID.DOWN: return KEY_DOWN;
				case VSConstants.VSStd2KCmdID.HOME: return KEY_HOME;
				// The Home and BOL commands become the same key, as do End and EOL.
				case VSConstants.VSStd2KCmdID.BOL: return KEY_HOME;
				case VSConstants.VSStd2KCmdID.END: return KEY_END;
				case VSConstants.VSStd2KCmdID.EOL: return KEY_END;
				case VSConstants.VSStd2KCmdID.PAGEUP: return KEY_PAGEUP;
				case VSConstants.VSStd2KCmdID.PAGEDN: return KEY_PAGEDOWN;
				case VSConstants.VSStd2KCmdID.DELETE: return KEY_DELETE;
			}
			return '\0';
		}

		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			// Status queries are never answered here, so menus and the editor see the next
			// target's state.
			return m_qNextTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
		}

		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			// Any one of these lets the command through untouched: a stale view, the emulation
			// off, a group other than VSStd2K, a DTE command the Hub is running itself, or a line
			// split in progress in BufAccess.
			if (!m_bStale && CommonFuncs.ViEmuEnabled && pguidCmdGroup == VSConstants.VSStd2K
				&& !Hub.Get().IsExecutingOwnDTECommand() && !m_qBufAccess.IsSplittingLine())
			{
				char chKey = KeyFromCommand(nCmdID, pvaIn);
				if (chKey != '\0')
				{
					// Raised before the call and lowered in finally, so IsProcessingKey is true
					// for exactly as long as ProcessKey runs, even if it throws.
					++m_nProcessingKey;
					try
					{
						unsafe
						{
							CommonFuncs.ProcessKey(Hub.Get().GetViCore(), m_qBufAccess, chKey);
						}
					}
					catch (Exception e)
					{
						ExceptionHandling.HandleException(e);
					}
					finally
					{
						--m_nProcessingKey;
					}
					// Returns S_OK without forwarding, so the editor never sees a key the vi core
					// took, even when its processing failed and was reported above.
					return VSConstants.S_OK;
				}
			}
			return m_qNextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		}
	}
}
