// Stand-in for the Windows event log (EventLog, EventLogEntryType): entries go to standard error with their source and type.
namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 4,
        SuccessAudit = 8,
        FailureAudit = 16
    }

    public sealed class EventLog : IDisposable
    {
        public string Source { get; set; }

        public void WriteEntry(string message, EventLogEntryType type)
        {
            Console.Error.WriteLine("{0} ({1}): {2}", Source, type, message);
        }

        public void Dispose()
        {
        }
    }
}
