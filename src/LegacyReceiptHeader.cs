/*
 * Holds the six receipt header fields, mapped to camelCase JSON names for System.Text.Json.
 */
namespace Brilelor.Windows.Infrastructure;

using System.Text.Json.Serialization;

/// <summary>
/// As a positional record, two headers compare equal only when all six fields match.
/// </summary>
public sealed record LegacyReceiptHeader(
    [property: JsonPropertyName("prroFiscalNumber")] long PrroFiscalNumber,
    [property: JsonPropertyName("orgName")] string OrgName,
    [property: JsonPropertyName("pointName")] string PointName,
    [property: JsonPropertyName("pointAddress")] string PointAddress,
    [property: JsonPropertyName("tin")] string Tin,
    [property: JsonPropertyName("ipn")] string Ipn);
