/*
 * Holds a register's identity, point name and address, activity, work-mode and closed flags, plus
 * optional license details that stay null unless supplied.
 */
namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Because it is a record, two instances compare equal when every field matches.
/// </summary>
public sealed record CompanyRegisterRecord(
    string Id,
    string FiscalNumber,
    string PointName,
    string PointAddress,
    bool IsActive,
    string WorkMode,
    bool ManualOffline,
    bool Closed,
    string? LicenseValidUntilUtc = null,
    bool? LicenseUnlimited = null,
    bool? LicenseAllowed = null,
    string? LicenseStatus = null,
    string? LicensePaymentUrl = null,
    string? LicenseSyncedAtUtc = null,
    string? LicenseType = null);
