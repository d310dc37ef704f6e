/*
 * Immutable positional record of a cashier login's identity, fiscal and certificate details,
 * compared by value.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record CashierLoginRecord(
    string UserId,
    string CompanyId,
    string OwnerIdentityId,
    string Username,
    string FiscalNumber,
    string FiscalRegisterId,
    string CertificateFileName,
    string HolderName);
