using System.Diagnostics;
using System.Security.Principal;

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
            using (System.Diagnostics.EventLog log = new System.Diagnostics.EventLog())
            {
                log.Source = "Application Error";
                log.WriteEntry(message, System.Diagnostics.EventLogEntryType.Warning);
            }
        }
    }
}
