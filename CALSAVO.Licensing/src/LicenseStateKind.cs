namespace CALSAVO.Licensing;

/// <summary>
/// Distinct high-level states the licensing subsystem can report.
/// </summary>
public enum LicenseStateKind
{
    /// <summary>Build does not require a license.</summary>
    DevelopmentBuild,

    /// <summary>In evaluation period.</summary>
    Evaluation,

    /// <summary>Evaluation period has ended.</summary>
    EvaluationExpired,

    /// <summary>Valid license.</summary>
    Licensed,

    /// <summary>In grace period.</summary>
    GracePeriod,

    /// <summary>License has expired.</summary>
    Expired,

    /// <summary>License is past its updates-eligibility window.</summary>
    UpdatesEnded
}
