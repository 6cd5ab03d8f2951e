/*
 * Tests how SecretResolver turns {secret:name} references into values read from environment
 * variables, and the static SecretReference helpers that find references and spot plain passwords.
 * The "Environment" collection keeps these tests from running in parallel with other tests that
 * change variables. The EnvironmentVariables helper sets the variables and is disposed after each
 * test.
 */
using CALSAVO.Core.Secrets;

namespace CALSAVO.Tests.Configuration;

[Collection("Environment")]
public class SecretTests : IDisposable
{
    private readonly EnvironmentVariables _environment = new();

    public void Dispose() => _environment.Dispose();

    [Fact]
    public void A_secret_from_the_environment_is_resolved_into_a_connection_string()
    {
        // The name prod-sql.1 maps to CALSAVO_SECRET_PROD_SQL_1: the name is upper-cased and '-'
        // and '.' become '_'. The ';' in the value is inserted as it stands.
        _environment.Set("CALSAVO_SECRET_PROD_SQL_1", "s3cret;x");
        var resolver = new SecretResolver();

        // Both references differ only in case, so both resolve to the same variable.
        Assert.Equal("Server=a;Password=s3cret;x;User=s3cret;x",
            resolver.Resolve("Server=a;Password={secret:prod-sql.1};User={secret:PROD-SQL.1}"));
        var status = resolver.GetStatus("prod-sql.1");
        Assert.True(status.IsSet);
        Assert.Equal("environment variable CALSAVO_SECRET_PROD_SQL_1", status.Source);
    }

    [Fact]
    public void A_secret_that_is_not_set_stops_the_resolution_naming_its_variable()
    {
        _environment.Set("CALSAVO_SECRET_NOT_SET_HERE", null);
        // Both variables are cleared. On Linux the test then expects no writable secret store.
        _environment.Set("DBUS_SESSION_BUS_ADDRESS", null);
        var resolver = new SecretResolver();

        // An unset secret throws instead of leaving the reference in place, and the message names
        // both the secret and its variable.
        var error = Assert.Throws<InvalidOperationException>(() => resolver.Resolve("Password={secret:not-set-here}"));

        Assert.Contains("not-set-here", error.Message);
        Assert.Contains("CALSAVO_SECRET_NOT_SET_HERE", error.Message);
        Assert.False(resolver.GetStatus("not-set-here").IsSet);
        Assert.Null(resolver.GetStatus("not-set-here").Source);
        // Text without references passes through unchanged, and null stays null.
        Assert.Equal("no reference", resolver.Resolve("no reference"));
        Assert.Null(resolver.Resolve(null));
        if (OperatingSystem.IsLinux()) Assert.Null(resolver.WritableStore);
    }

    [Fact]
    public void References_are_found_and_plain_passwords_told_apart()
    {
        // FindNames keeps names in order of appearance and drops a repeat that differs only in
        // case ("A" after "a"). It skips "-bad", which is not a valid name.
        Assert.Equal(["a", "b.c"], SecretReference.FindNames("x={secret:a};y={secret:b.c};z={secret:A};w={secret:-bad}"));
        Assert.Empty(SecretReference.FindNames(null));

        Assert.True(SecretReference.IsValidName("prod-sql_1.x"));
        Assert.False(SecretReference.IsValidName("-prod"));
        Assert.False(SecretReference.IsValidName("a b"));

        // A Password or pwd key with a real value counts as plain, whatever the spacing or quotes
        // around it. A reference, an empty value or a plain file path does not count.
        Assert.True(SecretReference.ContainsPlainPassword("Server=a;User Id=u;Password=hunter2"));
        Assert.True(SecretReference.ContainsPlainPassword("Host=a;pwd = 'x'"));
        Assert.False(SecretReference.ContainsPlainPassword("Server=a;Password={secret:a}"));
        Assert.False(SecretReference.ContainsPlainPassword("Server=a;Integrated Security=true;Password="));
        Assert.False(SecretReference.ContainsPlainPassword("/data/app.db"));

        // HasPlainText is true when the text has content besides references, so "Bearer abc"
        // counts but "Bearer {secret:token}" and null do not.
        Assert.True(SecretReference.HasPlainText("Bearer abc"));
        Assert.False(SecretReference.HasPlainText("Bearer {secret:token}"));
        Assert.False(SecretReference.HasPlainText(null));
    }
}
