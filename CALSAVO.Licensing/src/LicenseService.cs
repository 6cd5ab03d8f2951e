/*
 * Decides whether the product may run, and exchanges license keys with the license server for
 * signed tokens bound to this machine. GetStatus loads the stored state and checks any token
 * offline against the lazily loaded public key and the machine id. If there is no usable token, it
 * falls back to the evaluation clock kept in the same state. ActivateAsync and RefreshAsync get
 * their tokens through RequestTokenAsync and PostAsync, which turn transport and server failures
 * into LicenseException with a code, and then store the key and token with SaveLicense.
 * RefreshIfDueAsync wraps RefreshAsync with a due check and a retry interval, and it logs and
 * swallows LicenseException.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CALSAVO.Licensing;

/// <summary>
/// Activation, verification and the yearly refresh. Verification is offline with the public
/// key compiled into the product, the only network trips are activation, refresh (at most
/// once per retry interval while the token is near its renewal window) and deactivation.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Used both for a malformed key and for a rejected support code, so the two cases read the
    /// same to the user.
    /// </summary>
    private const string NOT_A_KEY =
        "That is not a CALSAVO license key. Keys look like CALSAVO-XXXXX-XXXXX-XXXXX-XXXXX.";

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching, for both the
    /// request bodies and the parsed responses.
    /// </summary>
    private static readonly JsonSerializerOptions JSON = new(JsonSerializerDefaults.Web);

    private readonly LicenseOptions _options;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    /// <summary>
    /// Every method calls Load again instead of keeping state in memory, so one method sees
    /// another's changes only after they were saved.
    /// </summary>
    private readonly LicenseStore _store;
    /// <summary>
    /// Null when licensing is not enforced, and the PEM is parsed only on the first token check.
    /// </summary>
    private readonly Lazy<ECDsa?> _publicKey;
    /// <summary>
    /// An explicit MachineId is trimmed and hashed; otherwise the fingerprint is taken with the
    /// folder of the state file. TryReadToken rejects tokens whose MachineId differs from this
    /// value.
    /// </summary>
    private readonly Lazy<string> _machineId;

    public LicenseService(
        LicenseOptions options,
        HttpClient http,
        TimeProvider? time = null,
        ILogger<LicenseService>? logger = null)
    {
        _options = options;
        _http = http;
        _time = time ?? TimeProvider.System;
        _logger = logger ?? NullLogger<LicenseService>.Instance;

        _store = new LicenseStore(options.StatePath);
        _publicKey = new Lazy<ECDsa?>(() => options.Enforced
            ? LicenseToken.LoadPublicKey(options.PublicKeyPem)
            : null);
        _machineId = new Lazy<string>(() => string.IsNullOrWhiteSpace(options.MachineId)
            ? MachineFingerprint.GetId(Path.GetDirectoryName(Path.GetFullPath(options.StatePath)) ?? ".")
            : MachineFingerprint.Hash(options.MachineId.Trim()));
    }

    public bool IsEnforced => _options.Enforced;
    public string MachineId => _machineId.Value;
    public string StatePath => _store.Path;
    public string ServerUrl => _options.ServerUrl;
    public string PurchaseUrl => "https://product.example/#pricing";

    /// <summary>
    /// Current state, offline and exception free (a missing or damaged token just falls
    /// back to the evaluation clock, the server decides about legitimacy on activation and
    /// refresh).
    /// </summary>
    public LicenseStatus GetStatus()
    {
        // Returns before touching the store, so a development build never starts an evaluation
        // clock or writes the state file.
        if (!_options.Enforced)
        {
            return new LicenseStatus(LicenseStateKind.DevelopmentBuild,
                "Development build: licensing is not configured, everything is allowed.");
        }

        LicenseState state = _store.Load();
        DateTimeOffset now = _time.GetUtcNow();

        // Only a token with a valid signature and this machine's id leads to the licensed path;
        // any failed check falls through to the evaluation clock.
        if (state.Token is not null && TryReadToken(state.Token, out LicensePayload? payload))
            return StatusFor(payload!, now);

        LicenseStatus evaluation = EvaluationStatus(state, now);
        // The prefix appears only when a token is stored but unusable; with no token the plain
        // evaluation status is returned.
        return state.Token is null ? evaluation : evaluation with
        {
            Message = "The stored license is not valid for this computer, activate it again. " + evaluation.Message
        };
    }

    /// <summary>Runtime guard, throws LicenseException when runs are not allowed.</summary>
    public void EnsureCanRun()
    {
        LicenseStatus status = GetStatus();
        if (!status.CanRun) throw new LicenseException(status.Message, "not_allowed");
    }

    private LicenseStatus StatusFor(LicensePayload payload, DateTimeOffset now)
    {
        // Local function so every outcome carries the payload's user, edition and dates.
        LicenseStatus Result(LicenseStateKind kind, string message) => new(
            kind, message, payload.User, payload.Edition, payload.UpdatesUntil, payload.ExpiresAt);

        // Checked before expiry, so a current token still blocks a build made after its
        // UpdatesUntil date. For example, a build dated one day past UpdatesUntil gives
        // UpdatesEnded.
        if (payload.UpdatesUntil < _options.BuildDate)
        {
            return Result(LicenseStateKind.UpdatesEnded,
                $"Your updates ended on {payload.UpdatesUntil:yyyy-MM-dd}, but this version was built on {_options.BuildDate:yyyy-MM-dd}. " +
                $"Renew your license ({PurchaseUrl}) or install a version built before that date.");
        }

        if (now <= payload.ExpiresAt)
            return Result(LicenseStateKind.Licensed, $"Licensed to {payload.User}. Updates until {payload.UpdatesUntil:yyyy-MM-dd}.");

        // With the default GraceDays of 30, jobs keep running for 30 days after ExpiresAt.
        DateTimeOffset graceEnds = payload.ExpiresAt.AddDays(_options.GraceDays);
        if (now <= graceEnds)
        {
            // Ceiling counts a partial day as a whole one, and Max keeps the message at 1 at the
            // boundary. For example, 2.3 days left shows 3, and exactly at graceEnds it shows 1.
            int daysLeft = Math.Max(1, (int)Math.Ceiling((graceEnds - now).TotalDays));
            return Result(LicenseStateKind.GracePeriod,
                $"The yearly license check is overdue. Connect this computer to the internet and run calsavo license refresh within {daysLeft} day(s), or CALSAVO stops running jobs.");
        }

        return Result(LicenseStateKind.Expired,
            "The yearly license check could not be completed. Connect this computer to the internet and run calsavo license refresh.");
    }

    private LicenseStatus EvaluationStatus(LicenseState state, DateTimeOffset now)
    {
        // The first status check without a clock starts the evaluation now. TrySave turns an
        // unwritable state file into a logged warning instead of an exception.
        if (state.EvaluationStarted is null)
        {
            state.EvaluationStarted = now;
            TrySave(state);
        }

        TimeSpan elapsed = now - state.EvaluationStarted.Value;
        // If the clock is moved back before the start, elapsed counts as zero rather than adding
        // days.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;

        // Elapsed time is truncated to whole days. With 14 evaluation days and no extra days, 13.9
        // elapsed days give 1 day left and 14.0 give 0, which ends the evaluation.
        int left = _options.EvaluationDays + (state.EvaluationExtraDays ?? 0) - (int)elapsed.TotalDays;
        if (left <= 0)
        {
            return new LicenseStatus(LicenseStateKind.EvaluationExpired,
                $"The {_options.EvaluationDays}-day evaluation has ended. Activate a license key (calsavo license activate <key>) or buy one: {PurchaseUrl}",
                EvaluationDaysLeft: 0);
        }

        return new LicenseStatus(LicenseStateKind.Evaluation,
            $"Evaluation: {left} day(s) left. Activate a license key to keep using CALSAVO after that ({PurchaseUrl}).",
            EvaluationDaysLeft: left);
    }

    private bool TryReadToken(string token, out LicensePayload? payload)
    {
        payload = null;

        if (!LicenseToken.TryVerify(token, _publicKey.Value, out LicensePayload? verified))
            return false;

        // Binds the token to this computer; a token copied from another machine fails here.
        if (verified!.MachineId != MachineId) return false;

        payload = verified;
        return true;
    }

    /// <summary>Activates a key on this computer, throws LicenseException when the server refuses.</summary>
    public async Task<LicenseStatus> ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        EnsureEnforced();
        // The support code is checked before the key format, so a code that is not shaped like a
        // key still works, and applying it needs no network call.
        if (TryApplySupportCode(key)) return GetStatus();

        // Normalize strips whitespace, uppercases and checks the format; a failing key is rejected
        // before any request is sent.
        string normalized = LicenseKey.Normalize(key) ?? throw new LicenseException(NOT_A_KEY, "invalid_key");

        string token = await RequestTokenAsync("activate",
            new LicenseRequest(normalized, MachineId, Environment.MachineName, _options.AppVersion),
            cancellationToken);

        // Reached only after RequestTokenAsync has verified the token for this machine.
        SaveLicense(normalized, token);
        return GetStatus();
    }

    /// <summary>
    /// A support code extends the evaluation on this computer once. Entered again, or with
    /// a license activated, it reads as an invalid key.
    /// </summary>
    private bool TryApplySupportCode(string? key)
    {
        // Removes whitespace and uppercases like Normalize, so spacing and case variants of the
        // code hash the same.
        string compact = new([.. (key ?? "").Where(c => !char.IsWhiteSpace(c))]);
        // FixedTimeEquals compares the digest with the configured hex hash in time that does not
        // depend on where the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(compact.ToUpperInvariant())), Convert.FromHexString(_options.SupportCodeHash)))
        {
            return false;
        }

        LicenseState state = _store.Load();
        // One use per state file: an earlier extension or an activated key makes the code fail
        // with the same message as a malformed key.
        if (state.EvaluationExtraDays is not null || state.Key is not null) throw new LicenseException(NOT_A_KEY, "invalid_key");

        DateTimeOffset now = _time.GetUtcNow();
        state.EvaluationStarted ??= now;
        int elapsed = Math.Max(0, (int)(now - state.EvaluationStarted.Value).TotalDays);
        // With 14 evaluation days and 14 support days: started 20 days ago gives extra 6 + 14 =
        // 20, so 14 days are left from today; started 5 days ago gives extra 14, so 23 days are
        // left.
        state.EvaluationExtraDays = Math.Max(0, elapsed - _options.EvaluationDays) + _options.SupportCodeDays;
        // Save rather than TrySave, so a failure to persist propagates out of ActivateAsync.
        _store.Save(state);
        return true;
    }

    /// <summary>
    /// Refreshes the stored token against the server, bypassing the rate limit of
    /// RefreshIfDueAsync. A key the server no longer recognizes clears the activation again.
    /// </summary>
    public async Task<LicenseStatus> RefreshAsync(CancellationToken cancellationToken = default)
    {
        EnsureEnforced();

        LicenseState state = _store.Load();
        if (state.Key is null)
        {
            throw new LicenseException(
                "No license is activated on this computer. Use calsavo license activate <key>.",
                "not_activated");
        }

        try
        {
            string token = await RequestTokenAsync("refresh",
                new LicenseRequest(state.Key, MachineId, Environment.MachineName, _options.AppVersion),
                cancellationToken);

            // SaveLicense also clears LastRefreshAttempt.
            SaveLicense(state.Key, token);
        }
        catch (LicenseException ex) when (ex.Code is "revoked" or "invalid_key" or "not_activated")
        {
            // These codes mean the server no longer accepts the key for this machine, so the key
            // and token are dropped before rethrowing. Other codes, such as unreachable, keep the
            // stored license running into the grace period.
            ClearLicense();
            throw;
        }

        return GetStatus();
    }

    /// <summary>
    /// At most once per RefreshRetryInterval, and only when the stored token is close to its
    /// renewal window or its updates have ended for this build.
    /// Failures are logged and swallowed, the grace period is the safety net.
    /// </summary>
    public async Task<LicenseStatus> RefreshIfDueAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.Enforced) return GetStatus();

        LicenseState state = _store.Load();
        DateTimeOffset now = _time.GetUtcNow();

        // The interval applies only when a key is stored. Without one, the call goes on to
        // RefreshAsync, which throws not_activated; that is logged below.
        if (state.Key is not null &&
            state.LastRefreshAttempt is not null &&
            now - state.LastRefreshAttempt < _options.RefreshRetryInterval)
        {
            return GetStatus();
        }

        // A missing or unusable token always counts as due.
        bool due = true;
        if (state.Token is not null && TryReadToken(state.Token, out LicensePayload? payload))
        {
            // With RefreshWithinDays at 60, a token expiring in 59 days is due and one expiring in
            // 61 days is not.
            due = payload!.ExpiresAt - now < TimeSpan.FromDays(_options.RefreshWithinDays) ||
                  payload.UpdatesUntil < _options.BuildDate; // an updates ended key can become valid again
        }

        if (!due) return GetStatus();

        // Recorded before the request, so a failing server is retried at most once per interval
        // even when the request throws.
        state.LastRefreshAttempt = now;
        TrySave(state);

        try
        {
            return await RefreshAsync(cancellationToken);
        }
        catch (LicenseException ex)
        {
            // Only LicenseException is swallowed; other exceptions, such as a cancellation the
            // caller requested, propagate.
            _logger.LogWarning("License refresh failed: {Message}", ex.Message);
            return GetStatus();
        }
    }

    /// <summary>Frees the activation slot on the server and removes the stored license.</summary>
    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        EnsureEnforced();

        LicenseState state = _store.Load();
        if (state.Key is null)
        {
            throw new LicenseException("No license is activated on this computer.", "not_activated");
        }

        try
        {
            await PostAsync("deactivate", new DeactivateRequest(state.Key, MachineId), cancellationToken);
        }
        catch (LicenseException ex) when (ex.Code is "not_activated" or "invalid_key" or "revoked")
        {
            // the server already does not count this machine, removing the local license is enough
        }

        // Also reached after the three codes caught above; any other LicenseException, such as
        // unreachable, leaves the local license in place.
        ClearLicense();
    }

    private void EnsureEnforced()
    {
        if (!_options.Enforced)
            throw new LicenseException("Licensing is not configured in this build, there is nothing to activate.", "not_configured");
    }

    private async Task<string> RequestTokenAsync(string route, LicenseRequest request, CancellationToken cancellationToken)
    {
        string body = await PostAsync(route, request, cancellationToken);

        string? token = null;
        try
        {
            // A JsonException is ignored, so a malformed body ends in the same invalid_response
            // error as a missing token.
            token = JsonSerializer.Deserialize<TokenResponse>(body, JSON)?.Token;
        }
        catch (JsonException)
        {
        }

        // Verifying the token here means one signed by another key, or for another machine, is
        // never stored.
        if (token is null || !TryReadToken(token, out _))
        {
            throw new LicenseException(
                "The license server returned a license that is not valid for this computer. Check the server address.",
                "invalid_response");
        }

        return token;
    }

    private async Task<string> PostAsync(string route, object body, CancellationToken cancellationToken)
    {
        // Trimming keeps a ServerUrl that ends in a slash from producing a double slash before
        // api.
        string url = _options.ServerUrl.TrimEnd('/') + "/api/v1/" + route;

        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(url, body, JSON, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            throw new LicenseException("Could not reach the license server at " + _options.ServerUrl + ": " + exception.Message, "unreachable");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Without caller cancellation, the TaskCanceledException comes from the HttpClient
            // timeout; a requested cancellation passes through unchanged.
            throw new LicenseException($"The license server at {_options.ServerUrl} did not answer in time.", "unreachable");
        }

        using (response)
        {
            // The body is read before the status check because error answers carry the server's
            // message and code.
            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            if (response.IsSuccessStatusCode) return content;

            ErrorResponse? error = null;
            try
            {
                error = JsonSerializer.Deserialize<ErrorResponse>(content, JSON);
            }
            catch (JsonException)
            {
            }

            // Uses the server's message and error code when the body parses, otherwise the HTTP
            // status and bad_request. RefreshAsync and DeactivateAsync filter on these codes.
            throw new LicenseException(
                error?.Message ?? $"The license server answered {(int)response.StatusCode} {response.ReasonPhrase}.",
                error?.Error ?? "bad_request");
        }
    }

    private void SaveLicense(string key, string token)
    {
        LicenseState state = _store.Load();
        state.Key = key;
        state.Token = token;
        // Resetting the attempt time means the next RefreshIfDueAsync is not held back by the
        // retry interval.
        state.LastRefreshAttempt = null;
        _store.Save(state);
    }

    private void ClearLicense()
    {
        LicenseState state = _store.Load();
        state.Key = null;
        state.Token = null;
        // The evaluation fields stay, so after clearing, status returns to the existing evaluation
        // clock and any extension.
        _store.Save(state);
    }

    private void TrySave(LicenseState state)
    {
        try
        {
            _store.Save(state);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors are logged; any other exception propagates to the
            // caller.
            _logger.LogWarning("Could not save the license state to {Path}: {Message}", _store.Path, exception.Message);
        }
    }
}
