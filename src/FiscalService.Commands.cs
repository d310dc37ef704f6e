using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class FiscalService
{
    /// <summary>
    /// Treats the shift as open only when a stored state exists and its ShiftState reads exactly 1;
    /// an empty or whitespace StateJson counts as closed.
    /// </summary>
    private static bool LastKnownShiftOpen(FiscalRegistrarRecord registrar)
        => !string.IsNullOrWhiteSpace(registrar.StateJson)
        && ReadLong(System.Text.Json.Nodes.JsonNode.Parse(registrar.StateJson), "ShiftState") == 1;

    public static bool ReadBool(System.Text.Json.Nodes.JsonNode node, string name)
    {
        // A missing node or property yields false, and a value that is not a JSON boolean throws
        // InvalidOperationException, which is also mapped to false.
        try { return node?[name]?.GetValue<bool>() == true; }
        catch (System.InvalidOperationException) { return false; }
    }

    private static string SerializeCommand(JsonObject command) => command.ToJsonString(DpsCommandJson);

    // DPS takes the registrar number as a JSON number when it is numeric.
    private static JsonNode RegistrarNumber(string fiscalNumber)
        => long.TryParse(fiscalNumber, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? JsonValue.Create(number)
            : JsonValue.Create(fiscalNumber);

    private static JsonObject CreateCheckCommand(string registrarFiscalNumber, string receiptFiscalNumber) => new()
    {
        ["Command"] = "Check",
        ["RegistrarNumFiscal"] = RegistrarNumber(registrarFiscalNumber),
        ["NumFiscal"] = receiptFiscalNumber,
        ["Original"] = true,
        ["UID"] = NewUid()
    };

    private static JsonObject CreateZReportCommand(string registrarFiscalNumber, string zFiscalNumber) => new()
    {
        ["Command"] = "ZRep",
        ["RegistrarNumFiscal"] = RegistrarNumber(registrarFiscalNumber),
        ["NumFiscal"] = zFiscalNumber,
        ["Original"] = true,
        ["UID"] = NewUid()
    };

    /// <summary>
    /// A command answer with an error code other than "0" is a rejection, as in package answers.
    /// </summary>
    private static void ThrowIfCommandRejected(JsonNode? response)
    {
        var code = ReadStringIgnoreCase(response, "ErrorCode")?.Trim();
        if (!string.IsNullOrEmpty(code) && code != "0")
        {
            throw new DpsRejectedException(400, code, ReadStringIgnoreCase(response, "ErrorText")
                ?? ReadStringIgnoreCase(response, "Message")
                ?? "Фіскальний сервер ДПС відхилив команду.");
        }
    }

    /// <summary>
    /// A short diagnostic of a DPS list answer: the item count, or what came back instead.
    /// </summary>
    public static string DescribeDpsPayload(JsonNode? payload, string arrayName)
    {
        if (payload is null)
        {
            return "ДПС не повернула даних";
        }
        if (GetPropertyIgnoreCase(payload, arrayName) is JsonArray items)
        {
            return $"{arrayName}: {items.Count}";
        }
        var text = DpsFiscalProtocol.RedactSecrets(payload.ToJsonString(DpsCommandJson));
        return $"відповідь ДПС без {arrayName}: {(text.Length <= 300 ? text : text[..300] + "…")}";
    }

    // JSON for DPS commands with non-ASCII characters left unescaped.
    private static readonly JsonSerializerOptions DpsCommandJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    // Block-scoped ignore of the KNEDP-outage check. AsyncLocal flows to every
    // awaited call deeper in the same logical context and is reset when the
    // owning scope exits, so nothing else inherits the flag.
    private static readonly AsyncLocal<bool> IgnoreKnedpOutage = new();
    public static readonly TimeSpan OfflineSyncRetryDelay = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan LostResponseProbeTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan MaximumShiftDuration = TimeSpan.FromHours(24);
    /// <summary>
    /// Only sales, refunds and storno are refused once a shift runs past MaximumShiftDuration; cash
    /// movements and reports still go through.
    /// </summary>
    private static readonly HashSet<string> BlockedAfterShiftLimit = new(StringComparer.Ordinal) { "sale", "refund", "storno" };
    private static readonly HashSet<string> RegisteredCheckCopyTypes = new(StringComparer.Ordinal) { "sale", "refund", "storno", "cash-withdrawal", "cash-in", "cash-out" };
    /// <summary>
    /// Volatile because the flag is read and cleared from concurrent requests without a lock; it
    /// starts true until a registrar shows otherwise.
    /// </summary>
    private static volatile bool _unsignedZRepSupported = true;

    // One pre-signed offline document, kept together so a later
    // re-submission reuses it byte-for-byte instead of re-signing.
    private sealed record PreparedOfflineDocument(byte[] Xml, byte[] Signed, FiscalDocumentDraft Draft, string FiscalNumber, long OrderNumber, long OfflineSequence);

    private sealed record OfflineZReportRepair(
        IReadOnlyList<OfflineChainDocument> Tail,
        IReadOnlyDictionary<string, byte[]> RepairedZReports,
        IReadOnlyDictionary<string, decimal> ZReportCashBalances,
        bool TailHasHashedPredecessor);
    private sealed record RegisteredDocument(bool? Registered, string FiscalNumber);
    // One cached registrar state snapshot, tagged with Generation.
    private sealed class RegistrarStateCache
    {
        public long Generation;
        public CachedRegistrarState? State;
    }
    private sealed record CachedRegistrarState(
        long NextLocalNumber,
        long FetchedAt);
    // IAsyncDisposable so callers can `await using` to release the semaphore.
    private readonly struct Releaser(SemaphoreSlim gate) : IAsyncDisposable
    {
        /// <summary>
        /// Releases the gate exactly once per disposal, so each acquired wait must be paired with a
        /// single DisposeAsync.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            gate.Release();
            return ValueTask.CompletedTask;
        }
    }
}
