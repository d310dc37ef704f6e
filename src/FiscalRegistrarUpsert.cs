/*
 * Bundles a fiscal registrar's identifiers, point details and two status flags into one immutable
 * value.
 */
namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Record equality compares all eleven fields by value, so identical inputs compare equal.
/// </summary>
public sealed record FiscalRegistrarUpsert(
    string CompanyId,
    string FiscalNumber,
    string PointName,
    string PointAddress,
    string RegistrarName,
    string OrganizationName,
    string Tin,
    string Ipn,
    long CashDeskNumber,
    bool Closed,
    bool IsActive);
