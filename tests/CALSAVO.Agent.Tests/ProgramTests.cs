/*
 * Checks that Program.Main returns exit code 2 with no arguments, an unknown time zone or a zero
 * refresh interval.
 */
namespace CALSAVO.Agent.Tests;

public class ProgramTests
{
    [Theory]
    [InlineData]
    [InlineData("--workspace", "some-workspace", "--Agent:TimeZone", "Nowhere/No_City")]
    [InlineData("--workspace", "some-workspace", "--Agent:RefreshInterval", "00:00:00")]
    public void RefusesToStartWithExitCode2(params string[] args)
    {
        Assert.Equal(2, Program.Main(args));
    }
}
