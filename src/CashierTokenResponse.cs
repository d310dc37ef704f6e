/*
 * Token payload returned by login and refresh; Issued and Expires are UTC, and ExpiresIn is in
 * seconds.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record CashierTokenResponse(
    string AccessToken,
    string TokenType,
    int ExpiresIn,
    string RefreshToken,
    string UserName,
    string Id,
    string Role,
    DateTime Issued,
    DateTime Expires,
    string FirstName,
    string LastName,
    string CompanyId);
