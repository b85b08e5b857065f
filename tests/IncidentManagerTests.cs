/*
 * Checks how IncidentManager treats repeated reports under one key: while an incident is open the
 * same object comes back, recovery closes it and adds a separate Recovered incident, and only then
 * can the key open a new one.
 */
using VelnoNix.Engine;

namespace VelnoNix.Tests;

public class IncidentManagerTests
{
    [Fact]
    public void OpenIncident_IsNotRepeated_UntilItRecovers()
    {
        var manager = new IncidentManager();

        Incident first = manager.AddIncident("ping-loss", IncidentSeverity.Critical, "Ping", "Ping timeout", "TimedOut");
        Incident repeated = manager.AddIncident("ping-loss", IncidentSeverity.Warning, "Ping", "Other", "Other");

        Assert.Same(first, repeated);
        // The repeat's Warning severity and texts are dropped, so the open incident keeps
        // Critical.
        Assert.Equal(IncidentSeverity.Critical, repeated.Severity);
        Assert.Single(manager.Incidents);

        Incident? recovery = manager.RecoverIncident("ping-loss", "Ping restored.");

        Assert.NotNull(recovery);
        Assert.True(first.IsRecovered);
        Assert.NotNull(first.RecoveredAt);
        Assert.Equal(IncidentSeverity.Recovered, recovery.Severity);
        Assert.Equal("Ping timeout recovered", recovery.Title);
        Assert.Equal("Ping restored.", recovery.Message);
        Assert.False(manager.HasActiveIncident("ping-loss"));

        // Nothing is open now, so recovering again adds nothing, and a new report opens a new one.
        Assert.Null(manager.RecoverIncident("ping-loss", "Again."));
        Assert.NotSame(first, manager.AddIncident("ping-loss", IncidentSeverity.Critical, "Ping", "Ping timeout", "TimedOut"));
        // Three entries: the first incident, its recovery record and the reopened one. Two are
        // Critical because the recovered first incident keeps its severity and the recovery record
        // is Recovered.
        Assert.Equal(3, manager.Incidents.Count);
        Assert.Equal(2, manager.GetCriticalIncidents().Count);

        manager.Clear();
        Assert.Empty(manager.Incidents);
    }
}
