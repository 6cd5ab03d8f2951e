/*
 * Keeps the machine license current while the host runs. At startup it first tries activation from
 * an environment variable, then logs the license status. After that it calls the refresh on a
 * fixed twelve-hour timer and logs the status after each tick, until the host stops.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using CALSAVO.Licensing;

namespace CALSAVO.Agent;

/// <summary>
/// Keeps the license of the machine valid for however long the agent runs: this service refreshes
/// it periodically while the agent is up, including when it runs as a Windows service or a systemd unit.
/// </summary>
public class LicenseRefreshService(
    LicenseService license,
    ILogger<LicenseRefreshService> logger,
    TimeProvider? time = null) : BackgroundService
{
    private const string LICENSE_KEY_VARIABLE = "CALSAVO_LICENSE_KEY";

    private readonly LicenseService _license = license;
    private readonly ILogger<LicenseRefreshService> _logger = logger;
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await ActivateFromEnvironmentAsync(stoppingToken);

        LogStatus();

        // The first tick comes a full twelve hours after start. The status at startup is therefore
        // only logged once, by the call above.
        using var timer = new PeriodicTimer(TimeSpan.FromHours(12), _time);

        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                await _license.RefreshIfDueAsync(stoppingToken);

                LogStatus();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task ActivateFromEnvironmentAsync(CancellationToken stoppingToken)
    {
        var key = Environment.GetEnvironmentVariable(LICENSE_KEY_VARIABLE);

        // Activation is tried only when the variable holds a key, the license is enforced and the
        // machine is not already licensed, so an existing license is never replaced.
        if (string.IsNullOrWhiteSpace(key) || !_license.IsEnforced || _license.GetStatus().IsLicensed)
        {
            return;
        }

        try
        {
            var status = await _license.ActivateAsync(key, stoppingToken);

            _logger.LogInformation("License activated from {Variable}: {Message}",
                LICENSE_KEY_VARIABLE, status.Message);
        }
        catch (LicenseException ex)
        {
            // An activation failure is logged, and the service carries on with periodic refreshes
            // instead of stopping.
            _logger.LogError("License activation with {Variable} failed: {Message}",
                LICENSE_KEY_VARIABLE, ex.Message);
        }
    }

    private void LogStatus()
    {
        var status = _license.GetStatus();

        // Licensed and development builds log as information, grace and evaluation states as
        // warnings, and every other state as an error.
        var level = status.State switch
        {
            LicenseStateKind.Licensed or LicenseStateKind.DevelopmentBuild => LogLevel.Information,
            LicenseStateKind.GracePeriod or LicenseStateKind.Evaluation => LogLevel.Warning,
            _ => LogLevel.Error
        };

        _logger.Log(level, "License: {State}. {Message}", status.State, status.Message);
    }
}
