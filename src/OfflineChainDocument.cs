/*
 * Immutable records for an offline document and for a rewrite of one, each carrying payload bytes,
 * their SHA-256 text and fiscal numbers.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Record equality compares the byte-array members by reference, not by content.
/// </summary>
public sealed record OfflineChainDocument(
    string Id,
    string DocumentType,
    byte[] Payload,
    byte[] SignedPayload,
    string PayloadSha256,
    long? LocalNumber,
    string OfflineFiscalNumber,
    bool ParticipatesInHash);

public sealed record OfflineDocumentRewrite(
    string Id,
    byte[] Payload,
    byte[] SignedPayload,
    string PayloadSha256,
    string PreviousDocumentHash,
    string OldFiscalNumber,
    string NewFiscalNumber,
    decimal? ZReportCashBalance = null);
