namespace Brilelor.Windows.Infrastructure;

public sealed record AuthRegisterRequest(string? Email, string? FirstName, string? LastName, string? Password, string? PartnerCode);

public sealed record AuthPasswordResetRequest(string? Email);

public sealed record PeriodicReportRequest(DateTimeOffset? StartDate, DateTimeOffset? EndDate, int? PaperWidth);

public sealed record PeriodicReportPdfRequest(string? Text, int PaperWidth);

/// <summary>
/// Payment line of the operator sale contract of /operator/{userId}/sale.
/// </summary>
public sealed record OperatorSalePaymentRequest(int PaymentForm, decimal Amount);

/// <summary>
/// Operator cash documents, numbered as the DPS document subtypes of service cash-in and cash-out.
/// </summary>
public enum CashDocumentKind { CashIn = 2, CashOut = 4 }

/// <summary>
/// Operator payment forms, numbered as the receipt payment codes (0 cash, 1 card).
/// </summary>
public enum PaymentForm { Cash = 0, Card = 1 }
