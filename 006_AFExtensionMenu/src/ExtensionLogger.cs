/*
 * Writes error entries to the Windows event log under one fixed source name.
 */
using System.Diagnostics;

namespace AFExtensionMenu
{
    public class ExtensionLogger 
    {
        static string eventSource = "AFExtensionMenu";

        public ExtensionLogger()
        {

        }


        public static void WriteEntry(string message)
        {
            try
            {
                // Any exception here is swallowed, so a logging failure never reaches the caller.
                EventLog.WriteEntry(eventSource, message, EventLogEntryType.Error);
            }
            catch
            {
            }
        }
    }
}
