/*
 * Keeps log entries in the order they were added, in a list that subclasses can reach. Entries are
 * handed back lazily, either all of them or only those of one type.
 */
using System;
using System.Collections.Generic;

namespace Fennotor.Common.Utils.Logs
{
    public class Logger
    {
        protected List<LogEntry> Entries = new List<LogEntry>();

        public void Clear()
        {
            Entries.Clear();
        }

        public void Add(LogEntry logentry)
        {
            Entries.Add(logentry);
        }

        public void Add(LogEntryType type, string message, Exception exception = null)
        {
            Entries.Add(new LogEntry(type, message, exception));
        }

        public IEnumerable<LogEntry> GetEntries()
        {
            // Iteration starts only when the result is enumerated, and adding an entry during that
            // enumeration makes the list throw.
            foreach (var entry in Entries)
                yield return entry;

        }

        public IEnumerable<LogEntry> GetEntries(LogEntryType type)
        {
            // Matches by equality only, so Warning does not include Error.
            foreach(var entry in Entries)
                if(entry.Type == type)
                    yield return entry;
        }
    }
}
