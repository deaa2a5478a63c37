/*
 * Keeps the process-wide preference values and flags, and gives the rest of the program static
 * entry points into the vi interpreter and the core state. Preferences live in s_abPrefs, indexed
 * by Preference value. ReadPreferences fills that array from the user's registry key, or from
 * defaults, and notifies the Hub for each preference, while WritePreference updates both memory
 * and the registry. The key, mode and ex-line functions pass straight to ViInterpreter.Get(), and
 * the mode helpers write ViCore fields directly through the pointer they are given.
 */
using System;
using Microsoft.Win32;
using garvetia;

namespace VSHub
{
    // Static flags and entry points shared by the Hub, BufAccess and the vi core
    public static class CommonFuncs
    {
        public static bool PendingSetKeybindings;
        public static bool ShowWelcome;
        public static bool ViEmuEnabled;
        public static bool SupportExpired;
        public static bool WrongLicense;
        public static bool TrialExpired;
        public static bool TrialAboutToExpire;
        public static bool AlwaysFocusWpfTextView;
        public static bool XorIncSearchHighlighting;
        public static bool CriticalStartupDone;
        public static bool EscapeExitCparenBlockIDay;
        public static bool HandleShiftPagingAndLineMotionKey;
        public static bool InputModeEscapeSwitchToNormalMode;
        public static bool ShowCmdLine;
        public static bool ShowModeString;
        // Views are intercepted only once the low level setup is done
        public static bool InterceptionEnabled;

        public const string c_strPreferencesKey = "Software\\Dranoto\\ViEmuVS\\Preferences";

        /// <summary>
        /// One slot per enum value. Indexing by (int)p assumes Preference values run from 0 without
        /// gaps, otherwise an index falls outside the array.
        /// </summary>
        private static readonly bool[] s_abPrefs = new bool[Enum.GetValues(typeof(Preference)).Length];

        private static bool DefaultPreference(Preference p)
        {
            // The preferences listed here default to off, and every other one defaults to on.
            switch (p)
            {
                case Preference.AlwaysFocusWpfTextView:
                case Preference.CriticalStartupDone:
                case Preference.EscapeExitCparenBlockIDay:
                case Preference.EscapeExitCparenBlockIDayAfterBoundary:
                case Preference.HandleShiftPagingAndLineMotionKey:
                case Preference.Use_Quick_YIW:
                case Preference.InsertVSMark:
                case Preference.PreventReadOnlyWarning:
                case Preference.UseVSSelection:
                case Preference.WindowsWordWrap:
                    return false;
                default:
                    return true;
            }
        }

        private static string RegistryName(Preference p)
        {
            // Only ViEmu_FirstRun is stored under a different value name, "ShowWelcome"; every
            // other preference uses its enum name.
            return (p == Preference.ViEmu_FirstRun) ? "ShowWelcome" : p.ToString();
        }

        // Loads every preference from the registry (defaults where none is stored) and applies it
        public static void ReadPreferences()
        {
            // OpenSubKey returns null when the key does not exist yet, for example on a first run,
            // and every preference then gets its default.
            RegistryKey qKey = Registry.CurrentUser.OpenSubKey(c_strPreferencesKey);
            foreach (Preference p in Enum.GetValues(typeof(Preference)))
            {
                object o = (qKey != null) ? qKey.GetValue(RegistryName(p)) : null;
                // Only a DWORD, read back as int, counts: 0 is false and any other number is true.
                // A missing value, or one of another type, falls back to the default.
                s_abPrefs[(int)p] = (o is int) ? ((int)o != 0) : DefaultPreference(p);
                // Every preference is announced to the Hub as it loads, not only those that differ
                // from their default.
                Hub.Get().NotifyJustChangedPref(p, s_abPrefs[(int)p]);
            }
            if (qKey != null)
                qKey.Close();
        }

        public static bool GetPreference(Preference p)
        {
            return s_abPrefs[(int)p];
        }

        public static void WritePreference(Preference p, bool b)
        {
            s_abPrefs[(int)p] = b;
            // CreateSubKey creates the key if it is absent, so the first write on a fresh profile
            // works. The value is stored as DWORD 1 or 0, the form ReadPreferences accepts.
            RegistryKey qKey = Registry.CurrentUser.CreateSubKey(c_strPreferencesKey);
            qKey.SetValue(RegistryName(p), b ? 1 : 0, RegistryValueKind.DWord);
            qKey.Close();
        }

        public static unsafe void ProcessKey(ViCore* pCore, BufAccess qBA, char chKey)
        {
            ViInterpreter.Get().ProcessKey(pCore, qBA, chKey);
        }

        // Starts characterwise visual mode on the view at its cursor
        public static unsafe void EnterVisualMode(ViCore* pCore, BufAccess qBA)
        {
            ViInterpreter.Get().EnterVisualMode(pCore, qBA);
        }

        // The mode as the status bar shows it ("-- INSERT --"), empty in normal mode
        public static unsafe string GetModeString(ViCore* pCore)
        {
            return ViInterpreter.Get().GetModeString(pCore);
        }

        // Runs one ex command line; returns the error message, or null
        public static unsafe string ExecuteExLine(ViCore* pCore, BufAccess qBA, string strLine)
        {
            return ViInterpreter.Get().ExecuteExLine(pCore, qBA, strLine);
        }

        public static void Bridge_SetupLowLevelThings()
        {
            ViInterpreter.Reset();
            // The reset comes first, so interception is never switched on against the
            // interpreter's earlier state.
            InterceptionEnabled = true;
        }

        // The caret for the core's current mode
        public static unsafe ViCaretShape GetCaretShapeForMode(ViCore* pCore)
        {
            // pendingop is '\0' when no operator waits. After an operator key such as d, the
            // normal-mode caret becomes a half block until the motion arrives.
            switch ((ViMode)pCore->mode)
            {
                case ViMode.VI_MODE_INSERT:
                    // overstrike marks replace mode, which is shown with an underline caret rather
                    // than a line.
                    return pCore->overstrike ? ViCaretShape.CARET_UNDERLINE : ViCaretShape.CARET_LINE;
                // VI_MODE_MAP is the mode EnterCmdLine sets while a ':', '/' or '?' line is being
                // typed, so the caret is a line there.
                case ViMode.VI_MODE_MAP:
                    return ViCaretShape.CARET_LINE;
                default:
                    return (pCore->pendingop != '\0') ? ViCaretShape.CARET_HALFBLOCK : ViCaretShape.CARET_BLOCK;
            }
        }

        // Puts the core in insert (or replace) mode
        public static unsafe void EnterInsertMode(ViCore* pCore, bool bOverstrike)
        {
            pCore->mode = (int)ViMode.VI_MODE_INSERT;
            pCore->overstrike = bOverstrike;
            // Any half-typed command is dropped: the operator, count and visual mode are cleared,
            // so insert starts clean.
            pCore->pendingop = '\0';
            pCore->count = 0;
            pCore->visual.vmode = 0;
        }

        // Leaves visual mode; with bRemember the selection is kept for gv
        public static unsafe void EnterNormalModeMoves(ViMoves* pVisual, bool bRemember)
        {
            Interceptor qInt = Hub.Get().GetActiveInterceptor();
            if (qInt != null && qInt.GetBufAccess() != null)
            {
                ViPerViewMemory* pMem = qInt.GetBufAccess().GetViPerViewMemory();
                // Only a real visual selection is remembered. With vmode 0, the previous lastV*
                // values stay.
                if (bRemember && pVisual->vmode != 0)
                {
                    pMem->lastVMode = pVisual->vmode;
                    pMem->lastVAnchor = pVisual->anchor;
                    // The end is taken from the buffer's cursor, not from pVisual, so the saved
                    // end is where the cursor actually is.
                    pMem->lastVCursor = qInt.GetBufAccess().GetCursorPos();
                }
                qInt.GetBufAccess().ResetSel();
                qInt.GetBufAccess().UpdateCursorAndSel();
            }
            // Cleared even when there is no active interceptor or buffer, so the core always
            // leaves visual mode.
            pVisual->vmode = 0;
        }
    }
}
