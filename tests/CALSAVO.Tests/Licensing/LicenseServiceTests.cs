/*
 * Covers the license service's evaluation period, key normalization and activation against a
 * stubbed HTTP handler. Each call to Service builds a fresh instance over the same state file and
 * the same fake clock. A later instance therefore sees whatever an earlier one stored, and any
 * time moved on with Advance. RefusingServer answers every request with a 403 and an error body
 * and counts the requests, so a test can tell whether the server was asked at all.
 */
using System.Net;
using System.Text;
using CALSAVO.Licensing;
using Microsoft.Extensions.Time.Testing;

namespace CALSAVO.Tests.Licensing;

public class LicenseServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-license-").FullName;
    /// <summary>
    /// The fake clock starts at a fixed instant and moves only when a test calls Advance, so
    /// evaluation days are exact.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero));

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Unless a handler is passed, a RefusingServer is used. Requests end in that handler and never
    /// reach the configured URL.
    /// </summary>
    private LicenseService Service(HttpMessageHandler? server = null) => new(
        new LicenseOptions { StatePath = Path.Combine(_folder, "license.json"), MachineId = "test-machine", ServerUrl = "http://127.0.0.1:9" },
        new HttpClient(server ?? new RefusingServer()), _time);

    [Fact]
    public void Evaluation_runs_fourteen_days_then_refuses_runs()
    {
        // With no state file yet, the first status is a fresh evaluation with 14 days left.
        var fresh = Service().GetStatus();
        Assert.Equal(LicenseStateKind.Evaluation, fresh.State);
        Assert.Equal(14, fresh.EvaluationDaysLeft);
        Assert.True(fresh.CanRun);
        Assert.False(fresh.IsLicensed);
        Service().EnsureCanRun();

        // Fifteen days is past the 14-day evaluation. A new instance reports it as expired, so the
        // evaluation start was kept in the state file.
        _time.Advance(TimeSpan.FromDays(15));
        var ended = Service().GetStatus();
        Assert.Equal(LicenseStateKind.EvaluationExpired, ended.State);
        Assert.False(ended.CanRun);
        var refused = Assert.Throws<LicenseException>(() => Service().EnsureCanRun());
        Assert.Equal("not_allowed", refused.Code);
    }

    /// <summary>
    /// Normalization trims and uppercases a valid key. It returns null for a 0 in a group, a
    /// missing fifth group, or empty input.
    /// </summary>
    [Theory]
    [InlineData(" calsavo-abcde-fghjk-lmnpq-rstuv ", "CALSAVO-ABCDE-FGHJK-LMNPQ-RSTUV")]
    [InlineData("CALSAVO-ABCDE-FGHJK-LMNPQ-RSTU0", null)]
    [InlineData("CALSAVO-ABCDE-FGHJK-LMNPQ", null)]
    [InlineData("", null)]
    public void Keys_are_normalized_or_rejected(string input, string? expected)
        => Assert.Equal(expected, LicenseKey.Normalize(input));

    [Fact]
    public async Task A_malformed_key_is_refused_before_the_server_is_asked()
    {
        var server = new RefusingServer();
        var error = await Assert.ThrowsAsync<LicenseException>(() => Service(server).ActivateAsync("not a key"));
        Assert.Equal("invalid_key", error.Code);
        // No request was counted, which shows the key's format is checked before any HTTP call.
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task A_refused_activation_keeps_the_evaluation_and_reports_the_server_message()
    {
        var server = new RefusingServer();
        var error = await Assert.ThrowsAsync<LicenseException>(() => Service(server).ActivateAsync("CALSAVO-ABCDE-FGHJK-LMNPQ-RSTUV"));

        // Exactly one request was made, and the error and message from the 403 body surface as the
        // exception's Code and Message.
        Assert.Equal(1, server.Requests);
        Assert.Equal("unknown_key", error.Code);
        Assert.Equal("This key is not known.", error.Message);
        // A new instance still reports the evaluation, so the refused activation changed no stored
        // state.
        Assert.Equal(LicenseStateKind.Evaluation, Service().GetStatus().State);
        await Assert.ThrowsAsync<LicenseException>(() => Service(server).RefreshAsync());
    }

    /// <summary>Answers every request the way the license server refuses one.</summary>
    private sealed class RefusingServer : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Counted before answering, so the count includes every request that reaches the
            // handler.
            Requests++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
            {
                Content = new StringContent("""{"error":"unknown_key","message":"This key is not known."}""", Encoding.UTF8, "application/json")
            });
        }
    }
}
