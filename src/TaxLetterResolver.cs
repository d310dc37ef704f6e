/*
 * Maps a product's tax letter to the letter string the fiscal request uses. Simple codes pass
 * through unchanged, and compound codes become their two component letters joined together. Any
 * configuration problem raises a 400 FiscalRequestException.
 */
namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Resolves the fiscal tax-letter group for a product against the company's
/// configured tax codes.
/// </summary>
public static class TaxLetterResolver
{
    public static string Resolve(string productLetter, IReadOnlyList<TaxCodeRecord> companyTaxCodes)
    {
        // With no letter or no configured codes, the input comes back unchanged and no validation
        // is done.
        if (string.IsNullOrEmpty(productLetter) || companyTaxCodes.Count == 0)
        {
            return productLetter;
        }

        // SingleOrDefault throws if two codes share the letter, so it never silently picks one of
        // them.
        var taxCode = companyTaxCodes.SingleOrDefault(code => code.Letter == productLetter);
        if (taxCode is null)
        {
            throw new FiscalRequestException(
                StatusCodes.Status400BadRequest,
                $"Податковий код товару «{productLetter}» не налаштований для цієї компанії.");
        }

        if (taxCode.Type != "compound")
        {
            return taxCode.Letter;
        }

        if (taxCode.Components.Count != 2)
        {
            throw new FiscalRequestException(
                StatusCodes.Status400BadRequest,
                $"Складена податкова група «{taxCode.Letter}» має некоректний склад.");
        }

        var letter = string.Concat(taxCode.Components.Select(component => component.Letter));
        // Components A and B give AB and pass. Components AB and C give ABC, which has length 3
        // and is rejected.
        if (letter.Length > 2)
        {
            throw new FiscalRequestException(
                StatusCodes.Status400BadRequest,
                $"Складена податкова група «{taxCode.Letter}» перевищує підтриманий формат LETTERS.");
        }

        return letter;
    }
}
