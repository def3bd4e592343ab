/*
 * Tests the telemetry wrapper end to end by reading the log file written next to the logging
 * library's assembly. An instance stays disabled until Initialize accepts a token. Events are sent
 * only while the instance is enabled. ForceFlushEvents writes pending events and then leaves the
 * instance off until Enabled is set again.
 */
using System;
using System.IO;
using System.Linq;
using LearningTools.Telemetry;
using Telemetry;
using Xunit;

public class TelemetryTests
{
    private static readonly string LogPath = Path.Combine(
        Path.GetDirectoryName(typeof(Microsoft.Applications.Telemetry.ILogger).Assembly.Location), "telemetry-events.log");

    private static ITelemetry CreateTelemetry()
    {
        return ((ITelemetryFactory)new TelemetryFactory()).CreateInstance("LearningTools");
    }

    private static string[] LoggedLines(string id)
    {
        // Each event is one tab-separated line. Matching the Id field against a fresh Guid
        // isolates this test's event from earlier runs, and a missing file counts as no lines.
        return File.Exists(LogPath) ? File.ReadLines(LogPath).Where(l => l.Contains("\tId=" + id)).ToArray() : new string[0];
    }

    [Fact]
    public void TelemetryIsOnOnlyWithAToken()
    {
        var withoutToken = CreateTelemetry();
        withoutToken.Enabled = true;
        // Setting Enabled has no effect before Initialize has succeeded.
        Assert.False(withoutToken.Enabled);

        var telemetry = CreateTelemetry();
        Assert.True(telemetry.Initialize("tenant-token"));
        telemetry.Enabled = true;
        Assert.True(telemetry.Enabled);
        telemetry.ForceFlushEvents();
    }

    [Fact]
    public void SentEventReachesTheLogWithItsTagAndProperties()
    {
        var telemetry = CreateTelemetry();
        telemetry.Initialize("tenant-token");
        var evt = telemetry.CreateNewEvent(EventTag.WatchdogRecovery);
        var id = Guid.NewGuid().ToString();
        evt.SetProperty("Id", id);
        evt.SetProperty("Pages", 3);
        evt.SetProperty("Bytes", 4000000000L);
        evt.SetProperty("Seconds", 0.25);
        evt.SetProperty("Ratio", 1.5f);
        evt.SetProperty("Restarted", true);
        // Tag is reserved for the event's own tag, and DateTime is not among the accepted property
        // types.
        Assert.Throws<NotSupportedException>(() => evt.SetProperty("Tag", "None"));
        Assert.Throws<NotSupportedException>(() => evt.SetProperty("When", DateTime.Now));
        Assert.Equal(EventTag.WatchdogRecovery, evt.Tag);

        Assert.False(telemetry.SendEvent(evt));
        telemetry.Enabled = true;
        Assert.False(telemetry.SendEvent(null));
        Assert.True(telemetry.SendEvent(evt));
        telemetry.ForceFlushEvents();

        // Field 1 is the name given to CreateInstance. After it come the tag and then the
        // properties in the order they were set, with true written as 1.
        var fields = LoggedLines(id).Single().Split('\t');
        Assert.Equal("LearningTools", fields[1]);
        Assert.Equal(new[] { "Tag=WatchdogRecovery", "Id=" + id, "Pages=3", "Bytes=4000000000", "Seconds=0.25", "Ratio=1.5", "Restarted=1" },
            fields.Skip(2).ToArray());
    }

    [Fact]
    public void ForceFlushEventsTearsTheLoggerDown()
    {
        var telemetry = CreateTelemetry();
        telemetry.Enabled = telemetry.Initialize("tenant-token");
        var evt = telemetry.CreateNewEvent(EventTag.WatchdogDisabled);
        var id = Guid.NewGuid().ToString();
        evt.SetProperty("Id", id);

        telemetry.ForceFlushEvents();
        // After the flush the instance is disabled, so the event is refused and nothing reaches
        // the log.
        Assert.False(telemetry.SendEvent(evt));
        Assert.Empty(LoggedLines(id));

        telemetry.Enabled = true;
        Assert.True(telemetry.SendEvent(evt));
        telemetry.ForceFlushEvents();
        Assert.Single(LoggedLines(id));
    }
}
