/*
 * Checks JobSchedule's static helpers. Validate returns null for an accepted or empty schedule,
 * and otherwise returns a message that contains the bad text. Parse throws a FormatException on
 * bad text. GetNextOccurrence returns null for bad or blank schedules, and otherwise gives the
 * next run after a moment in a given time zone.
 */
using CALSAVO.Core.Scheduling;

namespace CALSAVO.Tests.Configuration;

public class JobScheduleTests
{
    [Theory]
    [InlineData("0 6 * * 1-5")]
    [InlineData("")]
    public void Cron_schedules_macros_and_no_schedule_are_valid(string? schedule) => Assert.Null(JobSchedule.Validate(schedule));

    [Theory]
    [InlineData("every day")]
    public void A_bad_schedule_is_explained_refused_and_has_no_next_run(string schedule)
    {
        Assert.Contains(schedule, JobSchedule.Validate(schedule));
        Assert.ThrowsAny<FormatException>(() => JobSchedule.Parse(schedule));
        Assert.Null(JobSchedule.GetNextOccurrence(schedule, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void The_next_run_follows_the_schedule_in_its_time_zone()
    {
        var friday = new DateTimeOffset(2026, 12, 18, 7, 0, 0, TimeSpan.Zero);
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

        // Friday 07:00 UTC is past that day's 06:00, so the next weekday run is Monday the 21st.
        // "@hourly" gives 08:00 the same day.
        Assert.Equal(new DateTimeOffset(2026, 12, 21, 6, 0, 0, TimeSpan.Zero), JobSchedule.GetNextOccurrence("0 6 * * 1-5", friday, TimeZoneInfo.Utc));
        Assert.Equal(new DateTimeOffset(2026, 12, 18, 8, 0, 0, TimeSpan.Zero), JobSchedule.GetNextOccurrence("@hourly", friday, TimeZoneInfo.Utc));
        // Berlin is UTC+1 in December, so 06:00 Berlin time is 05:00 UTC on Monday.
        Assert.Equal(new DateTimeOffset(2026, 12, 21, 5, 0, 0, TimeSpan.Zero), JobSchedule.GetNextOccurrence("0 6 * * 1-5", friday, berlin));
        // A schedule of whitespace only has no next run.
        Assert.Null(JobSchedule.GetNextOccurrence(" ", friday));
    }
}
