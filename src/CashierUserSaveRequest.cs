/*
 * Positional record of the input for saving a cashier user; HolderName may be omitted and then
 * defaults to null.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record CashierUserSaveRequest(
    string Username,
    string Password,
    string CertificateId,
    string FiscalRegisterId,
    string? HolderName = null)
{
}
