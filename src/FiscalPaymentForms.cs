/*
 * Turns a payment-form code and optional name into a display label, folding cash variants into one
 * label and filling in blank names.
 */
namespace Brilelor.Windows.Infrastructure;

internal static class FiscalPaymentForms
{
    public static string NormalizeName(int code, string? name)
    {
        var normalized = name?.Trim();
        // Code 0 selects the cash label whatever the name holds; the name match ignores case and
        // surrounding spaces.
        if (code == 0 || string.Equals(normalized, "Готівкою", StringComparison.OrdinalIgnoreCase))
        {
            return "Готівка";
        }

        return string.IsNullOrWhiteSpace(normalized) ? "Інша форма оплати" : normalized;
    }
}
