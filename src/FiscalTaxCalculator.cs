/*
 * Builds a receipt's tax rows from its product lines and the company's tax-code list. Each
 * product's letters are resolved to codes, excise included in the line's net cost is extracted
 * first, and VAT is then extracted from what remains. Totals accumulate per letter in a dictionary
 * and are then sorted into drafts.
 */
namespace Brilelor.Windows.Infrastructure;

public static class FiscalTaxCalculator
{
    private const int VatType = 0;
    private const int ExciseType = 1;

    public static IReadOnlyList<FiscalTaxDraft> Build(IReadOnlyList<FiscalProductDraft> products, IReadOnlyList<TaxCodeRecord> taxCodes)
    {
        var rows = new Dictionary<string, TaxRowAccumulator>(StringComparer.Ordinal);

        foreach (var product in products)
        {
            if (string.IsNullOrEmpty(product.Letters))
            {
                continue;
            }

            // A repeated letter counts once, and every letter must resolve, even one whose type
            // adds no row below.
            var effectiveTaxes = product.Letters.Distinct().Select(letter => ResolveDefinition(letter, taxCodes)).ToList();
            var cost = product.Cost;
            var effectiveNetCost = product.NetCost ?? product.Cost;
            // Without NetCost the cost is used for both, so the discount is zero.
            var lineDiscount = cost - effectiveNetCost;
            var totalExcise = 0m;

            foreach (var tax in effectiveTaxes.Where(definition => definition.Type == "excise"))
            {
                // Takes out tax already included in the price: a net cost of 105 at 5% gives
                // 105*5/105 = 5.
                var taxSum = Round(effectiveNetCost * tax.Rate / (100 + tax.Rate));
                totalExcise += taxSum;
                Accumulate(rows, tax, ExciseType, "Акциз", cost, lineDiscount, effectiveNetCost, taxSum);
            }

            // VAT is based on the price with all excise removed: 105 - 5 = 100, and 20% VAT gives
            // 100*20/120 = 16.67 after rounding.
            var taxableBase = effectiveNetCost - totalExcise;
            foreach (var tax in effectiveTaxes.Where(definition => definition.Type is "vat" or "noVat"))
            {
                var taxSum = Round(taxableBase * tax.Rate / (100 + tax.Rate));
                Accumulate(rows, tax, VatType, "ПДВ", cost, lineDiscount, taxableBase, taxSum);
            }
        }

        // Sorting by type puts VAT (0) before excise (1), then orders by letter. The last field is
        // null when there is no discount and otherwise equals the summed net cost.
        return rows.Values
            .OrderBy(row => row.Type)
            .ThenBy(row => row.Letter, StringComparer.Ordinal)
            .Select(row => new FiscalTaxDraft(
                row.Type,
                row.Name,
                row.Letter,
                row.Rate,
                row.Turnover,
                row.SourceSum,
                row.Sum,
                row.Discount == 0 ? null : row.Turnover - row.Discount))
            .ToList();
    }

    private static TaxCodeRecord ResolveDefinition(char letter, IReadOnlyList<TaxCodeRecord> taxCodes)
    {
        // SingleOrDefault throws if two non-compound codes share a letter, and compound codes
        // never match.
        var definition = taxCodes.SingleOrDefault(candidate => candidate.Type != "compound" && candidate.Letter == letter.ToString());
        return definition ?? throw new FiscalRequestException(
            400,
            $"Для літери «{letter}» немає податкової ставки в довіднику компанії, тому рядок податку для чека сформувати неможливо.");
    }

    private static void Accumulate(
        Dictionary<string, TaxRowAccumulator> rows,
        TaxCodeRecord definition,
        int type,
        string name,
        decimal turnover,
        decimal discount,
        decimal sourceSum,
        decimal sum)
    {
        // Rows are keyed by letter alone, so type, name and rate come from the first product using
        // that letter.
        if (!rows.TryGetValue(definition.Letter, out var row))
        {
            row = new TaxRowAccumulator(type, name, definition.Letter, definition.Rate);
            rows.Add(definition.Letter, row);
        }

        row.Turnover += turnover;
        row.Discount += discount;
        row.SourceSum += sourceSum;
        row.Sum += sum;
    }

    /// <summary>
    /// Midpoints round away from zero, so 0.125 becomes 0.13.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private sealed class TaxRowAccumulator(int type, string name, string letter, decimal rate)
    {
        public int Type { get; } = type;
        public string Name { get; } = name;
        public string Letter { get; } = letter;
        public decimal Rate { get; } = rate;
        public decimal Turnover { get; set; }
        public decimal Discount { get; set; }
        public decimal SourceSum { get; set; }
        public decimal Sum { get; set; }
    }
}
