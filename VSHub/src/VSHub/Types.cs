using System;
using System.Runtime.InteropServices;

namespace VSHub
{
    // A position in the buffer: zero-based line and column. A column of uint.MaxValue means the end
    // of the line.
    public struct VI_TPos
    {
        public uint line;
        public uint col;

        public static bool operator ==(VI_TPos a, VI_TPos b) { return a.line == b.line && a.col == b.col; }
        public static bool operator !=(VI_TPos a, VI_TPos b) { return !(a == b); }
        public static bool operator <(VI_TPos a, VI_TPos b) { return a.line < b.line || (a.line == b.line && a.col < b.col); }
        public static bool operator >(VI_TPos a, VI_TPos b) { return b < a; }
        public static bool operator <=(VI_TPos a, VI_TPos b) { return !(b < a); }
        public static bool operator >=(VI_TPos a, VI_TPos b) { return !(a < b); }
        public override bool Equals(object o) { return o is VI_TPos && this == (VI_TPos)o; }
        public override int GetHashCode() { return (int)(line * 31 + col); }
    }

    // Preferences kept in the registry. ViEmu_FirstRun is stored as "ShowWelcome", the value the
    // Welcome windows write.
    public enum Preference
    {
        ViEmu_Enabled,
        ViEmu_FirstRun,
        ViEmu_LastShutdown,
        AlwaysFocusWpfTextView,
        XorIncSearchHighlighting,
        CriticalStartupDone,
        EscapeExitCparenBlockIDay,
        EscapeExitCparenBlockIDayAfterBoundary,
        HandleShiftPagingAndLineMotionKey,
        InputModeEscape_Switch2NormalMode,
        ShowCmdLine,
        ShowModeString,
        WrapScanForTextBuffers,
        WrapScanForNonTextBuffers,
        Use_Quick_YIW,
        Use_C_PP_Auto_indent,
        // The settings window's values
        IgnoreCapsLock,
        BeepOnErrors,
        InsertVSMark,
        PreventReadOnlyWarning,
        UseVSSelection,
        WindowsWordWrap,
        TextMarkers,
        AutoVisualModeFromVSSel,
        IgnoreCase,
        SmartCase,
        HLSearch,
        IncSearch,
    }

    public class ViEmuGuids
    {
        public const string guidViEmuPkgString = "a4f2c6d1-3b5e-4c7a-9d8f-1e2b3c4d5e6f";
        public const string guidViEmuTenCmdSetString = "b5e3d7e2-4c6f-4d8b-8e9a-2f3c4d5e6f70";
        public static Guid guidViEmuTenCmdSet = new Guid(guidViEmuTenCmdSetString);
        public static Guid guidViEmuOutputPane = new Guid("c6f4e8f3-5d70-4e9c-9fab-304d5e6f7081");
    }

    public class NGUndo_Guids
    {
        public static readonly Guid CLSID_NGUndoParentUnit_Ten = new Guid("d7a5f904-6e81-4fad-a0bc-415e6f708192");
        public static readonly Guid CLSID_NGUndoMarkerUnit_Ten = new Guid("e8b60a15-7f92-40be-b1cd-526f708192a3");
    }

    // Bridge to the Windows clipboard for the '*' register. It remembers a hash of the text the core
    // put there, so that text read back can keep its register type.
    public struct DotNetSysClipboard
    {
        public uint uLastHash;
        public int iLastType;

        public static string GetText()
        {
            return System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : "";
        }

        public static void SetText(string strText)
        {
            if (strText.Length == 0)
                System.Windows.Forms.Clipboard.Clear();
            else
                System.Windows.Forms.Clipboard.SetText(strText);
        }

        public static uint Hash(string strText)
        {
            uint h = 2166136261;
            foreach (char c in strText)
                h = (h ^ c) * 16777619;
            return h;
        }
    }
}
