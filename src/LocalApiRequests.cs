namespace Brilelor.Windows.Infrastructure;

public sealed record AuthRegisterRequest(string? Email, string? FirstName, string? LastName, string? Password, string? PartnerCode);

public sealed record AuthPasswordResetRequest(string? Email);

/// <summary>
/// Payment line of the operator sale contract of /operator/{userId}/sale.
/// </summary>
public sealed record OperatorSalePaymentRequest(int PaymentForm, decimal Amount);
