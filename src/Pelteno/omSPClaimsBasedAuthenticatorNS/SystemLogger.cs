using System;
using System.Diagnostics;

namespace omSPClaimsBasedAuthenticatorNS
{
    /// <summary>
    /// Writes failures to the system's Application event log. Under Mono,
    /// MONO_EVENTLOG_TYPE=local:&lt;folder&gt; keeps each entry as a file in that folder.
    /// </summary>
    public static class SystemLogger
    {
        private const string EVENT_SOURCE = "Pelteno";
        private const string EVENT_LOG = "Application";

        /// <summary>
        /// Writes the exception as an error entry
        /// </summary>
        /// <param name="ex">The failure</param>
        public static void WriteToSystemAppLog(Exception ex)
        {
            if (!EventLog.SourceExists(EVENT_SOURCE))
            {
                EventLog.CreateEventSource(EVENT_SOURCE, EVENT_LOG);
            }
            EventLog.WriteEntry(EVENT_SOURCE, ex.ToString(), EventLogEntryType.Error);
        }
    }
}
