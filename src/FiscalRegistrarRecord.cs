/*
 * Describes one fiscal registrar as a single immutable value, with nested state, objects and
 * timestamps held as plain strings rather than parsed types.
 */
using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// As a positional record, two instances are equal when all thirty-three fields match, and a change
/// means building a copy, usually with a with-expression.
/// </summary>
public sealed record FiscalRegistrarRecord(
    string Id, string CompanyId, string TaxId, string LegalName, string FiscalNumber,
    string PointName, string PointAddress, string RegistrarName,
    string OrganizationName, string Tin, string Ipn, long CashDeskNumber,
    bool IsActive, long NextLocalNumber, long OfflineSequence, string OfflineSessionId,
    string OfflineSeed, string CashierName, bool Testing, bool ManualOffline,
    bool Closed, string StateJson, string ObjectsJson, string OfflineStartedAtUtc,
    long OfflineMonthSeconds, string OfflineMonthKey, string CertificateFileName,
    string LicenseSessionId, string LicenseState, int LicenseOperationsUsed,
    string LicenseStatus, string LicensePaymentUrl, string OfflineChainStartedAtUtc);
