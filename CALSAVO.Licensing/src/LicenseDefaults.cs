/*
 * Holds compile-time string constants for the licensing code: two web addresses and four
 * environment-variable names.
 */
namespace CALSAVO.Licensing;

/// <summary>
/// Central default configuration for the licensing subsystem.
/// </summary>
public static class LicenseDefaults
{
    public const string ServerUrl = "https://license.vendor.example";
    public const string PurchaseUrl = "https://vendor.example/#pricing";
    /// <summary>
    /// Being const, these values are copied into calling assemblies at compile time, so any change
    /// needs those assemblies rebuilt.
    /// </summary>
    public const string MachineEnvironmentVariable = "CALSAVO_MACHINE_ID";
    public const string ServerEnvironmentVariable = "CALSAVO_LICENSE_SERVER";
    public const string FileEnvironmentVariable = "CALSAVO_LICENSE_FILE";
    public const string KeyEnvironmentVariable = "CALSAVO_LICENSE_KEY";
}
