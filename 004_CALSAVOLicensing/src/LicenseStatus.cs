namespace CALSAVO.Licensing
{
    public enum LicenseStateKind { Evaluation, EvaluationExtended, EvaluationExpired, Licensed, FormatChanged, LicenseExpired, LicenseInvalid }
    public sealed record LicenseStatus(
        LicenseStateKind State,
        string Message,
        string? User = null,
        string? Edition = null,
        DateOnly? UpdatesUntil = null,
        DateTimeOffset? TokenExpires = null,
        int? EvaluationDaysLeft = null)
    {
        public bool CanRun => State is LicenseStateKind.Evaluation or LicenseStateKind.EvaluationExtended or LicenseStateKind.Licensed or LicenseStateKind.FormatChanged;
        public bool IsLicensed => State is LicenseStateKind.Licensed or LicenseStateKind.FormatChanged or LicenseStateKind.LicenseExpired or LicenseStateKind.LicenseInvalid;
    }
    public sealed class LicenseException(string message, string code) : Exception(message)
    {
        public string Code { get; } = code;
    }
}
