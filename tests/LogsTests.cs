/*
 * Checks that Logger keeps entries in insertion order from both Add overloads, filters them by
 * type, and holds none after Clear.
 */
using System.Linq;
using Fennotor.Common.Utils.Logs;
using Xunit;

public class LogsTests
{
    [Fact]
    public void LoggerAddsListsFiltersAndClears()
    {
        var log = new Logger();
        log.Add(LogEntryType.Warning, "w");
        log.Add(new LogEntry(LogEntryType.Error, "e"));
        Assert.Equal(new[] { "w", "e" }, log.GetEntries().Select(x => x.Message));
        Assert.Equal("e", log.GetEntries(LogEntryType.Error).Single().Message);
        log.Clear();
        Assert.Empty(log.GetEntries());
    }
}
