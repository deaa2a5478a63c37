using System;
using System.IO;

namespace VSHub
{
    // The extension's log file. Init opens it once; each line is written and flushed at once.
    public static class Log
    {
        private static StreamWriter s_qWriter;

        public static void Init(string strPath)
        {
            if (s_qWriter != null)
                s_qWriter.Close();
            s_qWriter = new StreamWriter(strPath, true);
            s_qWriter.AutoFlush = true;
            Write("Log started");
        }

        public static void Write(string strLine)
        {
            if (s_qWriter != null)
                s_qWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strLine);
        }

        public static void Close()
        {
            if (s_qWriter != null)
                s_qWriter.Close();
            s_qWriter = null;
        }
    }
}
