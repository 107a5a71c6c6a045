/*
 * Writes warnings to the Windows Application event log under the "Application Error" source,
 * opening and disposing a fresh EventLog for each message.
 */
using System.Diagnostics;

namespace Valvivio.Cryptography
{
    internal static class Logging
    {
        internal static void WriteWarning(string message)
        {
            WriteEntry(message, EventLogEntryType.Warning);
        }

        private static void WriteEntry(string message, EventLogEntryType type)
        {
            using (EventLog log = new EventLog())
            {
                log.Source = "Application Error";
                log.WriteEntry(message, type);
            }
        }
    }
}
