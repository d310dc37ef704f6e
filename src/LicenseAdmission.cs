namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Confirmed, Grace and ForceOffline are the admission levels a licence check can yield.
/// </summary>
public enum BrilelorLicenseAdmission
{
    Confirmed,
    Grace,
    ForceOffline
}

/// <summary>
/// NeedsCheck and Denied are decisions with no matching admission value.
/// </summary>
public enum BrilelorLicenseDecisionKind
{
    Allowed,
    ForceOffline,
    NeedsCheck,
    Denied,
    // Not returned by BrilelorLicenseGate: every register needs a licence.
    NotRequired
}
