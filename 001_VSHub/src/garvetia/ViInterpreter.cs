using System;
using VSHub;

namespace garvetia
{
    public sealed class ViInterpreter
    {
        private static ViInterpreter s_qInterp = new ViInterpreter();
        public static ViInterpreter Get() { return s_qInterp; }
        public unsafe void ProcessKey(cl* pCore, BufAccess qBA, char chKey) { }
        public unsafe void EnterVisualMode(cl* pCore, BufAccess qBA) { }
        public unsafe string GetModeString(cl* pCore) { return ""; }
        public unsafe string ExecuteExLine(cl* pCore, BufAccess qBA, string strLine) { return null; }
    }
}
