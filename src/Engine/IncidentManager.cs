namespace VelnoNix.Engine;

/// <summary>
/// Keeps the collection of incidents detected during one diagnostics run.
/// The manager only stores incidents; higher-level test services decide what should become an incident.
/// </summary>
public class IncidentManager
{
    private readonly List<Incident> _incidents = new();

    /// <summary>
    /// Exposed read-only, so callers can change incidents only through the manager methods.
    /// </summary>
    public IReadOnlyList<Incident> Incidents => _incidents;

    /// <summary>
    /// Adds a new incident unless an active incident with the same key already exists.
    /// This prevents repeated packet loss or repeated SQL failures from flooding the report.
    /// </summary>
    public Incident AddIncident(
        string key,
        IncidentSeverity severity,
        string source,
        string title,
        string message,
        double? numericValue = null,
        string unit = "")
    {
        // While an incident with this key is open, later reports return the existing incident
        // unchanged, so a new severity or message is dropped.
        var existingIncident = _incidents
            .LastOrDefault(incident => incident.Key == key && incident.IsRecovered == false);

        if (existingIncident is not null)
        {
            return existingIncident;
        }

        var incident = new Incident
        {
            Timestamp = DateTime.Now,
            Key = key,
            Severity = severity,
            Source = source,
            Title = title,
            Message = message,
            NumericValue = numericValue,
            Unit = unit,
            IsRecovered = false
        };

        _incidents.Add(incident);

        return incident;
    }

    /// <summary>
    /// Marks an existing incident as recovered.
    /// If no open incident exists, no recovery incident is created.
    /// </summary>
    public Incident? RecoverIncident(
        string key,
        string recoveryMessage)
    {
        // Only the most recent open incident with this key is closed.
        var existingIncident = _incidents
            .LastOrDefault(incident => incident.Key == key && incident.IsRecovered == false);

        if (existingIncident is null)
        {
            return null;
        }

        existingIncident.IsRecovered = true;
        existingIncident.RecoveredAt = DateTime.Now;

        // The recovery entry gets a key carrying a millisecond timestamp, so it never matches the
        // original key and cannot itself be recovered or deduplicated.
        var recoveryIncident = new Incident
        {
            Timestamp = DateTime.Now,
            Key = $"{key}-recovered-{DateTime.Now:yyyyMMddHHmmssfff}",
            Severity = IncidentSeverity.Recovered,
            Source = existingIncident.Source,
            Title = existingIncident.Title + " recovered",
            Message = recoveryMessage,
            IsRecovered = true,
            RecoveredAt = DateTime.Now
        };

        _incidents.Add(recoveryIncident);

        return recoveryIncident;
    }

    public bool HasActiveIncident(string key)
    {
        return _incidents.Any(
            incident =>
                incident.Key == key &&
                incident.IsRecovered == false);
    }

    /// <summary>
    /// Recovered originals keep their Critical severity, so they are still returned here.
    /// </summary>
    public List<Incident> GetCriticalIncidents()
    {
        return _incidents
            .Where(incident => incident.Severity == IncidentSeverity.Critical)
            .ToList();
    }

    /// <summary>
    /// Clears all incidents, open and recovered, so one manager can be reused for another run.
    /// </summary>
    public void Clear()
    {
        _incidents.Clear();
    }
}
