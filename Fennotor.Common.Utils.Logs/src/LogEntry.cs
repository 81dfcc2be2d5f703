/*
 * Holds one log record whose time is set to local time when it is built. The constructors chain,
 * so every path runs the parameterless one first. Properties can be set only from this class or
 * subclasses.
 */
using System;

namespace Fennotor.Common.Utils.Logs
{
    public class LogEntry
    {
        public DateTime Time { get; protected set; }

        public LogEntryType Type { get; protected set; }

        public string Message { get; protected set; }

        public Exception Exception { get; protected set; }

        public LogEntry()
        {
            Time = DateTime.Now;
        }

        public LogEntry(LogEntryType type) : this()
        {
            Type = type;
        }

        public LogEntry(LogEntryType type, string message, Exception exception = null) : this(type)
        {
            Message = message;
            Exception = exception;
        }
    }
}
