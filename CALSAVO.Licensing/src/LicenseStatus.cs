/*
 * Immutable result of a license check, plus an exception that carries a string code beside its
 * message.
 */
namespace CALSAVO.Licensing
{
    public sealed record LicenseStatus(
        LicenseStateKind State,
        string Message,
        string? User = null,
        string? Edition = null,
        DateOnly? UpdatesUntil = null,
        DateTimeOffset? TokenExpires = null,
        int? EvaluationDaysLeft = null)
    {
        /// <summary>
        /// Licensed and GracePeriod satisfy both checks, Evaluation and DevelopmentBuild run
        /// unlicensed, and Expired and UpdatesEnded count as licensed but cannot run.
        /// </summary>
        public bool CanRun => State is LicenseStateKind.DevelopmentBuild or LicenseStateKind.Evaluation or LicenseStateKind.Licensed or LicenseStateKind.GracePeriod;
        public bool IsLicensed => State is LicenseStateKind.Licensed or LicenseStateKind.GracePeriod or LicenseStateKind.Expired or LicenseStateKind.UpdatesEnded;
    }
    public sealed class LicenseException(string message, string code) : Exception(message)
    {
        public string Code { get; } = code;
    }
}
