namespace Brilelor.Windows.Infrastructure;

public sealed record AuthRegisterRequest(string? Email, string? FirstName, string? LastName, string? Password, string? PartnerCode);

public sealed record AuthPasswordResetRequest(string? Email);

public sealed record PeriodicReportRequest(DateTimeOffset? StartDate, DateTimeOffset? EndDate, int? PaperWidth);

public sealed record PeriodicReportPdfRequest(string? Text, int PaperWidth);

/// <summary>
/// Payment line of the operator sale contract of /operator/{userId}/sale.
/// </summary>
public sealed record OperatorSalePaymentRequest(int PaymentForm, decimal Amount);
