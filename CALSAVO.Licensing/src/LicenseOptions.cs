using System.Globalization;
using System.Reflection;

namespace CALSAVO.Licensing;

public sealed class LicenseOptions
{
    /// <summary>
    /// Base URL of the license server.
    /// </summary>
    public string ServerUrl { get; set; } = "https://license.product.example";

    /// <summary>
    /// SubjectPublicKeyInfo PEM of the public key the license tokens are checked against.
    /// </summary>
    public string PublicKeyPem { get; set; } = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7zbfXPztk37s/V11WBE/RYOFG4ak
        I4tKOA4vwzQn09XpCSvvWSk/v3KAhaamMPdAkoGUTaIsdCWSNhxnu7GfYw==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Build date of the running version, the yearly updates are checked against it.
    /// Taken from the BuildDate assembly metadata.
    /// </summary>
    public DateOnly BuildDate { get; set; } = DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>Version string sent with activation and refresh, for support.</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>
    /// Identifier of this machine (a fingerprint is derived). Environments without a
    /// hardware id, such as containers, set this explicitly.
    /// </summary>
    public string? MachineId { get; set; } = Environment.GetEnvironmentVariable("CALSAVO_MACHINE_ID");

    /// <summary>Days the product can be evaluated before a key has to be bought.</summary>
    public int EvaluationDays { get; set; } = 14;

    /// <summary>
    /// SHA256 (hex) of the support code, entering it as a "key" in the activation screen
    /// extends the evaluation on this computer.
    /// </summary>
    internal string SupportCodeHash { get; set; } = "F28AA71ABC644C7ED19BB2F0DA86467FACE7C6037BB132504E2C0186C8B80789";

    /// <summary>Days a support code adds to the evaluation, counted from today once it has ended.</summary>
    internal int SupportCodeDays { get; set; } = 14;

    /// <summary>Days a license keeps working after its yearly check time without a refresh.</summary>
    public int GraceDays { get; set; } = 30;

    /// <summary>A refresh is attempted once the token has less time than this left to run.</summary>
    public int RefreshWithinDays { get; set; } = 60;

    /// <summary>Do not retry a failed refresh more often than this.</summary>
    public TimeSpan RefreshRetryInterval { get; set; } = TimeSpan.FromHours(6);

    /// <summary>Where the activated license and the evaluation clock are stored.</summary>
    public string StatePath { get; set; } = DefaultStatePath();

    /// <summary>
    /// Licensing is enforced only when a public key is configured; without one the build
    /// counts as a development build.
    /// </summary>
    public bool Enforced => PublicKeyPem?.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal) == true;

    /// <summary>CALSAVO_LICENSE_FILE when set, otherwise license.json under the application data folder.</summary>
    public static string DefaultStatePath()
    {
        string? file = Environment.GetEnvironmentVariable("CALSAVO_LICENSE_FILE");
        if (!string.IsNullOrWhiteSpace(file)) return file;

        return Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.DoNotVerify),
            "CALSAVO",
            "license.json");
    }

    /// <summary>
    /// Options derived from the product build itself, the build date comes from the
    /// BuildDate assembly metadata, and the server URL can be overridden from the environment.
    /// </summary>
    public static LicenseOptions FromEnvironment(Assembly productAssembly)
    {
        var options = new LicenseOptions
        {
            AppVersion = productAssembly.GetName().Version?.ToString(3) ?? string.Empty
        };

        string? server = Environment.GetEnvironmentVariable("CALSAVO_LICENSE_SERVER");
        if (!string.IsNullOrWhiteSpace(server)) options.ServerUrl = server;

        var buildDate = productAssembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;

        if (DateOnly.TryParseExact(
                buildDate,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateOnly parsed))
        {
            options.BuildDate = parsed;
        }

        return options;
    }
}
