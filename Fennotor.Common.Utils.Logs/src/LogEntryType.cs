/*
 * Severity levels; None is zero, so it is the default Type.
 */
namespace Fennotor.Common.Utils.Logs
{
    public enum LogEntryType
    {
        None = 0,
        Information = 1,
        Warning = 2,
        Error = 3
    }
}
