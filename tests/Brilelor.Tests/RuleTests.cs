/*
 * Unit tests for three rules. TaxRuleTests checks how TaxLetterResolver expands tax letters and
 * how FiscalTaxCalculator splits excise and VAT out of gross prices, using a fixed table of
 * company codes. OriginRuleTests checks which Origin headers LocalRequestOriginValidator accepts
 * for a request on port 11000. TrustBundleTests checks IssuerTrustBundle.Parse on PKCS#7 bundles
 * built from throwaway self-signed certificates.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http;

namespace Brilelor.Tests;

public sealed class TaxRuleTests
{
    /// <summary>
    /// А is VAT at 20% and Б is excise at 5%. В is a compound of both, and Г is a compound holding
    /// VAT alone.
    /// </summary>
    private static readonly TaxCodeRecord[] Codes =
    [
        new("1", "А", "vat", 20m, []),
        new("2", "Б", "excise", 5m, []),
        new("3", "В", "compound", 0m, [new("А", "vat", 20m), new("Б", "excise", 5m)]),
        new("4", "Г", "compound", 0m, [new("А", "vat", 20m)]),
    ];

    /// <summary>
    /// A simple letter maps to itself, compound В expands to its parts АБ, and an empty letter
    /// stays empty.
    /// </summary>
    [Theory]
    [InlineData("А", "А")]
    [InlineData("В", "АБ")]
    [InlineData("", "")]
    public void TaxLetterResolverMapsSimpleAndCompoundGroups(string letter, string expected) =>
        Assert.Equal(expected, TaxLetterResolver.Resolve(letter, Codes));

    [Fact]
    public void TaxLetterResolverPassesLettersThroughWithoutCompanyCodes() =>
        Assert.Equal("Z", TaxLetterResolver.Resolve("Z", []));

    /// <summary>
    /// Д is absent from the table and Г is a one-part compound. Both are refused with 400.
    /// </summary>
    [Theory]
    [InlineData("Д")]
    [InlineData("Г")]
    public void TaxLetterResolverRefusesUnknownLetterAndBrokenCompound(string letter) =>
        Assert.Equal(400, Assert.Throws<FiscalRequestException>(() => TaxLetterResolver.Resolve(letter, Codes)).StatusCode);

    [Fact]
    public void FiscalTaxCalculatorTakesExciseOutBeforeVat()
    {
        // The first product carries excise and VAT, the second VAT only. Results come back VAT
        // first, then excise.
        var taxes = FiscalTaxCalculator.Build(
            [Product(120m, "АБ"), Product(60m, "А")],
            Codes);

        Assert.Collection(taxes,
            vat =>
            {
                Assert.Equal((0, "А"), (vat.Type, vat.Letter));
                // 120 with 5% excise inside: 5.71 excise, VAT on 114.29 is 19.05; plus 60 at 20%: 10.00.
                Assert.Equal(29.05m, vat.Sum);
                Assert.Equal(180m, vat.Turnover);
                Assert.Null(vat.TurnoverDiscount);
            },
            excise =>
            {
                // 5.71 is 120 × 5 / 105 rounded to cents, and Type 1 marks the excise entry.
                Assert.Equal((1, "Б", 5.71m), (excise.Type, excise.Letter, excise.Sum));
            });
    }

    [Fact]
    public void FiscalTaxCalculatorReportsDiscountedTurnoverAndRefusesUnknownLetter()
    {
        // With a net cost of 90 under a gross of 100, VAT is taken from 90 (90 / 6 = 15) and 90 is
        // reported as TurnoverDiscount.
        var taxes = FiscalTaxCalculator.Build([Product(100m, "А", netCost: 90m)], Codes);
        Assert.Equal((15m, 90m), (taxes[0].Sum, taxes[0].TurnoverDiscount!.Value));

        // Ж is not in the table, so Build refuses it.
        Assert.Throws<FiscalRequestException>(() => FiscalTaxCalculator.Build([Product(10m, "Ж")], Codes));
    }

    private static FiscalProductDraft Product(decimal cost, string letters, decimal? netCost = null) =>
        new("1", "", "", "Товар", 1m, cost, cost, letters, netCost);
}

public sealed class OriginRuleTests
{
    [Theory]
    [InlineData("http://127.0.0.1:11000", "127.0.0.1", true)]
    [InlineData("http://localhost:11000", "localhost", true)]
    [InlineData("", "127.0.0.1", false)]
    [InlineData("http://evil.example:11000", "evil.example", false)]
    [InlineData("https://127.0.0.1:11000", "127.0.0.1", false)]
    [InlineData("http://127.0.0.1:12000", "127.0.0.1", false)]
    [InlineData("http://localhost:11000", "127.0.0.1", false)]
    [InlineData("http://127.0.0.1:11000/page", "127.0.0.1", false)]
    public void OnlyTheLocalOriginOfThisPortIsAllowed(string origin, string host, bool allowed)
    {
        var context = new DefaultHttpContext();
        context.Request.Host = new HostString(host, 11000);
        // The empty case sends no Origin header at all.
        if (origin.Length > 0)
            context.Request.Headers.Origin = origin;

        Assert.Equal(allowed, LocalRequestOriginValidator.IsAllowed(context.Request, 11000));
    }
}

public sealed class TrustBundleTests
{
    [Fact]
    public void ParseReturnsEachCertificateOnce()
    {
        using var first = SelfSigned("CN=Перший");
        using var second = SelfSigned("CN=Другий");
        // The exported bundle holds first twice and second once.
        var bundle = new X509Certificate2Collection(new[] { first, second, first }).Export(X509ContentType.Pkcs7)!;

        var parsed = IssuerTrustBundle.Parse(bundle);

        // Parse yields base64 of raw certificate bytes, one entry per distinct certificate. Both
        // sides are sorted, so order does not matter.
        Assert.Equal(
            new[] { first, second }.Select(c => Convert.ToBase64String(c.RawData)).Order(),
            parsed.Order());
    }

    [Fact]
    public void ParseRefusesEmptyAndCertificateFreeBundles()
    {
        // Empty input and a PKCS#7 bundle with no certificates both throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => IssuerTrustBundle.Parse(ReadOnlySpan<byte>.Empty));
        var empty = new X509Certificate2Collection().Export(X509ContentType.Pkcs7)!;
        Assert.Throws<InvalidDataException>(() => IssuerTrustBundle.Parse(empty));
    }

    private static X509Certificate2 SelfSigned(string subject)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        // Each certificate has its own P-256 key and is valid from a day before now to a day
        // after.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }
}
