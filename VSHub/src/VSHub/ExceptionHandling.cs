/*
 * Writes an exception to the Visual Studio activity log as an error entry, using the service
 * provider reached through Hub's editor services. Any failure on the way, such as a missing
 * provider or log, is dropped so it never reaches the caller.
 */
using System;

using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;

using Microsoft.VisualStudio.Shell;


namespace VSHub
{
    public class ExceptionHandling
    {
		public static void HandleException(System.Exception e)
        {
			try
			{
                Microsoft.VisualStudio.Shell.Interop.IVsActivityLog log;
                System.IServiceProvider qsp = Hub.Get().GetEditorServices().GetServiceProvider();
                if (qsp != null)
                {
                    log = qsp.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsActivityLog)) as Microsoft.VisualStudio.Shell.Interop.IVsActivityLog;
                    if (log != null)
                    {
                        // Message and stack trace are joined with no separator, and e.Source
                        // becomes the entry's source name.
                        log.LogEntry((uint)Microsoft.VisualStudio.Shell.Interop.__ACTIVITYLOG_ENTRYTYPE.ALE_ERROR, e.Source, e.Message + e.StackTrace);
                    }
                }
			}
			catch (Exception) { }
		}
    }
}
