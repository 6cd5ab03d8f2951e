using Cronos;

namespace CALSAVO.Core.Scheduling;

/// <summary>
/// The cron schedule of a job for the agent: five fields "minute hour day month weekday", or a macro such as
/// @hourly or @daily.
/// </summary>
public static class JobSchedule
{
    /// <summary>An error text, or null when the schedule is valid or empty (not scheduled).</summary>
    public static string? Validate(string? schedule)
    {
        if (string.IsNullOrWhiteSpace(schedule))
        {
            return null;
        }

        try
        {
            Parse(schedule);
            return null;
        }
        catch (FormatException ex)
        {
            return ex.Message;
        }
    }

    /// <exception cref="FormatException">Not a valid schedule.</exception>
    public static CronExpression Parse(string schedule)
    {
        try
        {
            return CronExpression.Parse(schedule.Trim(), CronFormat.Standard);
        }
        catch (CronFormatException ex)
        {
            throw new FormatException(
                $"\"{schedule}\" is not a valid schedule: {ex.Message} Use cron \"minute hour day month weekday\", e.g. \"0 6 * * 1-5\", or @hourly, @daily.",
                ex);
        }
    }

    /// <summary>The next run after <paramref name="from"/>; null for an empty or invalid schedule.</summary>
    /// <param name="timeZone">The zone the schedule is read in; null is this computer's.</param>
    public static DateTimeOffset? GetNextOccurrence(string? schedule, DateTimeOffset from, TimeZoneInfo? timeZone = null)
    {
        if (string.IsNullOrWhiteSpace(schedule))
        {
            return null;
        }

        try
        {
            return Parse(schedule).GetNextOccurrence(from, timeZone ?? TimeZoneInfo.Local);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
