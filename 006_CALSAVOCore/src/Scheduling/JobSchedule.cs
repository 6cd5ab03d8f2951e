using Cronos;

namespace CALSAVO.Core.Scheduling;

// CONTRACT STUB: replaced by the configuration helper (issue 3)
public static class JobSchedule
{
    public static string? Validate(string? schedule) => throw new NotImplementedException();
    /// <exception cref="FormatException">Not a valid schedule.</exception>
    public static CronExpression Parse(string schedule) => throw new NotImplementedException();
    public static DateTimeOffset? GetNextOccurrence(string? schedule, DateTimeOffset from, TimeZoneInfo? timeZone = null) => throw new NotImplementedException();
}
