namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Service cash document of the operator API; the values are the DPS check subtypes.
/// </summary>
public enum CashDocumentKind
{
    CashIn = 2,
    CashOut = 4
}

/// <summary>
/// Payment form of the operator API; the values are the DPS payment form codes.
/// </summary>
public enum PaymentForm
{
    Cash = 0,
    Card = 1
}
