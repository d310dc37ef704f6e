/*
 * Creates and sends a register's operational documents: service cash-in and cash-out, sales,
 * refunds, storno and cash withdrawal. It also reads back checks, Z-reports, X-report data, and
 * shift and document lists. Documents that move cash go through SendOperationalDocumentAsync with
 * an optional validator callback; the validator reads operator state through
 * ReadOperatorStateWithinLockAsync and throws a FiscalRequestException with status 409 when the
 * cash balance cannot be confirmed. Report reads combine local copies and shift history from the
 * store with DPS responses, and fall back to local payloads in manual offline mode or when DPS is
 * unreachable. A shift-age check blocks the listed document types once a shift runs past
 * MaximumShiftDuration, and a background pass retries offline registers under their company
 * owner's account.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class FiscalService
{
    /// <summary>
    /// Sends a cash-in (sub type 2) or cash-out (sub type 4) document whose sum, total and single
    /// payment line with code 0 all equal amount, and returns the document number from
    /// SendOperationalDocumentAsync. Only cash-out gets a validator, which checks the shift and the
    /// verified balance before sending. cashIn is also passed as the final flag.
    /// </summary>
    public Task<string> CashAsync(
        string companyId, string fiscalNumber, decimal amount, bool cashIn,
        CancellationToken cancellationToken) =>
        SendOperationalDocumentAsync(companyId, fiscalNumber, cashIn ? "cash-in" : "cash-out", 0,
            cashIn ? 2 : 4, new FiscalReceiptInput(
            amount, amount, null, null, null, null, null, null, null, null,
            null, [], [new(0, "Готівка", amount, amount, 0m, null)], []),
            cancellationToken, cashIn ? null : async (registrar, token) =>
            {
                // The returned balance is discarded here; only the exceptions this check raises
                // matter, because they stop the document from being sent.
                await ValidateCashWithdrawalAsync(registrar, amount, token);
            }, cashIn);

    /// <summary>
    /// Sends the same service cash document as CashAsync, but also reports the cash balance before
    /// and after it. The validator stores the pre-operation balance in initialBalance as a side
    /// effect while SendOperationalDocumentAsync runs it, so the value can be read after the await.
    /// </summary>
    public async Task<OperatorCashResult> OperatorCashAsync(
        string companyId, string fiscalNumber, decimal amount, bool cashIn,
        CancellationToken cancellationToken)
    {
        // Rejects zero, negative and sub-kopeck amounts: 12.345 rounds to a different two-decimal
        // value and fails, while 12.30 equals its rounded form and passes.
        if (amount <= 0 || decimal.Round(amount, 2) != amount)
        {
            throw new FiscalRequestException(400,
                "Сума службової операції має бути більшою за нуль і містити не більше двох знаків після коми.");
        }

        // Set only inside the validator callbacks; it stays null when a cash-in could not read the
        // state or found the shift closed.
        decimal? initialBalance = null;
        // For cash-in, reading the balance is best effort: failures of the listed exception types
        // are logged and the document is still sent. Cash-out uses the strict withdrawal check,
        // which throws.
        Func<FiscalRegistrarRecord, CancellationToken, Task>? validator = cashIn
            ? async (registrar, token) =>
            {
                try
                {
                    var state = await ReadOperatorStateWithinLockAsync(registrar, token);
                    // A closed shift, or an open one without a balance, leaves initialBalance
                    // null, which triggers the read after sending below.
                    if (state.ShiftOpen) initialBalance = state.CashBalance;
                }
                catch (Exception exception) when (
                    exception is DpsTransportException or DpsRejectedException or FiscalRequestException or
                    UapkiUnavailableException or IssuerDiscoveryException or UapkiException or InvalidDataException or
                    JsonException)
                {
                    _logger.LogWarning(exception,
                        "Unable to read cash balance before service cash-in. FN={FiscalNumber}",
                        registrar.FiscalNumber);
                }
            }
            : async (registrar, token) =>
            {
                // When this validator runs and passes, it returns the verified balance, so a
                // successful cash-out has a known starting balance.
                initialBalance = await ValidateCashWithdrawalAsync(registrar, amount, token);
            };

        var number = await SendOperationalDocumentAsync(companyId, fiscalNumber,
            cashIn ? "cash-in" : "cash-out", 0, cashIn ? 2 : 4, new FiscalReceiptInput(
                amount, amount, null, null, null, null, null, null, null, null,
                null, [], [new(0, "Готівка", amount, amount, 0m, null)], []),
            cancellationToken, validator, cashIn);

        // Fallback for a cash-in with no balance read beforehand. It reads the state after
        // sending, treats the reported balance as the after value and subtracts amount to get the
        // before value. For example, a balance of 1500.00 after a 500.00 cash-in reports 1000.00 →
        // 1500.00.
        if (!initialBalance.HasValue && cashIn)
        {
            try
            {
                var state = await GetOperatorStateAsync(companyId, fiscalNumber, cancellationToken);
                if (state.ShiftOpen && state.CashBalance.HasValue)
                {
                    return new OperatorCashResult(state.CashBalance.Value - amount, state.CashBalance.Value, number);
                }
            }
            catch (Exception exception) when (
                exception is DpsTransportException or DpsRejectedException or FiscalRequestException or
                UapkiUnavailableException or IssuerDiscoveryException or UapkiException or InvalidDataException or
                JsonException)
            {
                // The warning does not fail the operation; control falls through to the arithmetic
                // result below, with a starting balance of 0.
                _logger.LogWarning(exception, "Unable to read cash balance after service cash-in {FiscalDocumentNumber}.", number);
            }
        }

        // With a known starting balance of 1000.00, a 200.00 cash-out reports 1000.00 → 800.00.
        // With no balance known, before is 0, so a 200.00 cash-in reports 0 → 200.00.
        var before = initialBalance ?? 0m;
        var after = cashIn ? before + amount : before - amount;
        return new OperatorCashResult(before, after, number);
    }

    /// <summary>
    /// Refuses a withdrawal with status 409 when no shift is open, or when the balance is missing
    /// or not verified, preferring the state's own error text. It then checks amount against the
    /// balance through ValidateCashWithdrawalAmount and returns that balance for callers that
    /// report it.
    /// </summary>
    private async Task<decimal> ValidateCashWithdrawalAsync(
        FiscalRegistrarRecord registrar, decimal amount, CancellationToken cancellationToken)
    {
        var state = await ReadOperatorStateWithinLockAsync(registrar, cancellationToken);
        if (!state.ShiftOpen)
        {
            throw new FiscalRequestException(409, "Немає відкритої зміни для службового винесення.");
        }

        if (!state.CashBalance.HasValue || !state.CashBalanceVerified)
        {
            throw new FiscalRequestException(409,
                state.CashBalanceError ??
                "Не вдалося підтвердити залишок готівки; службове винесення не виконано.");
        }

        ValidateCashWithdrawalAmount(amount, state.CashBalance.Value);
        return state.CashBalance.Value;
    }

    /// <summary>
    /// Counts only payment lines with code 0, the code this file uses for its cash lines. A refund
    /// of 100.00 cash plus 50.00 under another code therefore needs only 100.00 in the drawer.
    /// </summary>
    public static decimal CashRefundAmount(FiscalReceiptInput input) =>
        input.Payments.Where(payment => payment.Code == 0).Sum(payment => payment.Sum);

    /// <summary>
    /// Uses the explicit Sum when present, otherwise the total of all payment lines; for example, a
    /// null Sum with payments of 100.00 and 50.50 gives 150.50. The same positive, two-decimal rule
    /// as OperatorCashAsync applies, with status 400.
    /// </summary>
    public static decimal CashWithdrawalAmount(FiscalReceiptInput input)
    {
        var amount = input.Sum ?? input.Payments.Sum(payment => payment.Sum);
        if (amount <= 0 || decimal.Round(amount, 2) != amount)
        {
            throw new FiscalRequestException(400,
                "Сума службової видачі має бути більшою за нуль і містити не більше двох знаків після коми.");
        }

        return amount;
    }

    /// <summary>
    /// The comparison is strictly greater, so a shift exactly MaximumShiftDuration old is still
    /// allowed.
    /// </summary>
    public static bool IsShiftDurationExceeded(DateTimeOffset openedAt, DateTimeOffset now) =>
        now - openedAt > MaximumShiftDuration;

    /// <summary>
    /// Throws 409 only when documentType is in BlockedAfterShiftLimit, the opening time is known
    /// and the shift is over the limit; other types and unknown opening times pass silently. The
    /// message shows the opening time converted with DpsFiscalProtocol.ToUkrainianTime and
    /// formatted with the invariant culture.
    /// </summary>
    public static void EnsureShiftWithinDailyLimit(
        string documentType, DateTimeOffset? openedAt, DateTimeOffset now)
    {
        if (!BlockedAfterShiftLimit.Contains(documentType) ||
            !openedAt.HasValue || !IsShiftDurationExceeded(openedAt.Value, now))
        {
            return;
        }

        var localOpenedAt = DpsFiscalProtocol.ToUkrainianTime(openedAt.Value)
            .ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        throw new FiscalRequestException(409,
            $"Зміна триває понад 24 години (відкрита {localOpenedAt}). Фіскальні операції заблоковано: " +
            "зробіть службову видачу готівки та закрийте зміну Z-звітом.");
    }

    /// <summary>
    /// Takes the opening time from the registrar's saved state and returns early for unlisted
    /// types, empty state, or a ShiftState other than 1. The store's open-shift opening time takes
    /// precedence over the one read from the state JSON.
    /// </summary>
    private void EnsureShiftWithinDailyLimit(FiscalRegistrarRecord registrar, string documentType)
    {
        if (!BlockedAfterShiftLimit.Contains(documentType) || string.IsNullOrWhiteSpace(registrar.StateJson))
        {
            return;
        }

        // A malformed StateJson makes JsonNode.Parse throw a JsonException out of this check.
        var state = JsonNode.Parse(registrar.StateJson);
        if (ReadLong(state, "ShiftState") != 1L) return;
        var openedAt = _store.GetOpenShiftOpeningTime(registrar.Id) ?? BrilelorShiftClosureBuilder.ReadOpeningTime(state);
        EnsureShiftWithinDailyLimit(documentType, openedAt, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A refund equal to the balance is allowed; only a larger amount fails. For example, 300.00
    /// against 250.00 throws 409 with both sums formatted to two decimals.
    /// </summary>
    public static void ValidateCashRefundAmount(decimal amount, decimal cashBalance)
    {
        if (amount > cashBalance)
        {
            throw new FiscalRequestException(409,
                $"Недостатньо готівки в касі: сума повернення готівкою {amount:0.00} грн перевищує " +
                $"залишок готівки в ПРРО {cashBalance:0.00} грн. Зробіть службове внесення.");
        }
    }

    /// <summary>
    /// Unlike the withdrawal check, a closed shift is not an error here, and the refund goes ahead
    /// without a balance check. With an open shift, the balance must be present and verified, and
    /// the state's error text is appended to the fixed message instead of replacing it.
    /// </summary>
    private async Task ValidateCashRefundAsync(
        FiscalRegistrarRecord registrar, decimal amount, CancellationToken cancellationToken)
    {
        var state = await ReadOperatorStateWithinLockAsync(registrar, cancellationToken);
        if (!state.ShiftOpen) return;

        if (!state.CashBalance.HasValue || !state.CashBalanceVerified)
        {
            throw new FiscalRequestException(409,
                "Не вдалося підтвердити залишок готівки; повернення готівкою не виконано. Зробіть службове внесення." +
                (state.CashBalanceError is null ? string.Empty : " " + state.CashBalanceError));
        }

        ValidateCashRefundAmount(amount, state.CashBalance.Value);
    }

    /// <summary>
    /// Maps subType to the document kind: 1 refund, 5 storno, 4 cash withdrawal, and any other
    /// value sale. Every subtype needs at least one payment, but products are required only for
    /// sale (0) and refund (1).
    /// </summary>
    public Task<string> ReceiptAsync(string companyId, string fiscalNumber, FiscalReceiptInput input, int subType, CancellationToken cancellationToken)
    {
        if (input.Payments.Count == 0)
            throw new FiscalRequestException(400, "Чек має містити щонайменше одну форму оплати.");
        if (input.Products.Count == 0 && subType is 0 or 1)
            throw new FiscalRequestException(400, "Чек продажу або повернення має містити щонайменше один товар.");
        // Only refunds with a positive cash part get a balance validator; a refund paid entirely
        // under non-cash codes is sent without one.
        var cashRefund = subType == 1 ? CashRefundAmount(input) : 0m;
        Func<FiscalRegistrarRecord, CancellationToken, Task>? cashBalanceValidator =
            cashRefund > 0 ? (registrar, token) => ValidateCashRefundAsync(registrar, cashRefund, token) : null;
        // Withdrawal replaces the refund validator (cashRefund is 0 for this subtype anyway). It
        // also sets input.Sum to the computed amount, so the sent document carries the same figure
        // that was validated.
        if (subType == 4)
        {
            var withdrawal = CashWithdrawalAmount(input);
            input = input with { Sum = withdrawal };
            cashBalanceValidator = async (registrar, token) =>
            {
                await ValidateCashWithdrawalAsync(registrar, withdrawal, token);
            };
        }
        return SendOperationalDocumentAsync(
            companyId,
            fiscalNumber,
            subType switch { 1 => "refund", 5 => "storno", 4 => "cash-withdrawal", _ => "sale" },
            0,
            subType,
            input,
            cancellationToken,
            cashBalanceValidator,
            false);
    }

    /// <summary>
    /// Returns raw check bytes, trying three sources in order: the stored payload when the register
    /// is manually offline, then an acknowledged local copy when preferLocalCopy is set, then a
    /// Check command posted to the cmd endpoint directly rather than through SignedBytesAsync. A
    /// no-content response yields null; otherwise the body goes through Unwrap.
    /// </summary>
    public async Task<byte[]?> GetCheckAsync(
        string companyId,
        string fiscalNumber,
        string receiptFiscalNumber,
        CancellationToken cancellationToken,
        bool preferLocalCopy = false)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        var local = _store.FindDocument(registrar.Id, receiptFiscalNumber);
        // In manual offline mode any stored copy is returned whatever its delivery status; if none
        // exists, the request still goes to DPS.
        if (local is not null && registrar.ManualOffline)
        {
            return local.Payload;
        }
        if (preferLocalCopy)
        {
            var cached = TryGetRegisteredCheckCopy(local, receiptFiscalNumber);
            if (cached is not null)
            {
                _logger.LogInformation(
                    "Check returned from the local copy FN={FiscalNumber} Receipt={Receipt}",
                    registrar.FiscalNumber, receiptFiscalNumber);
                return cached;
            }
        }
        var command = CreateCheckCommand(registrar.FiscalNumber, receiptFiscalNumber);
        _logger.LogInformation("DPS Check request FN={FiscalNumber} Receipt={Receipt}", registrar.FiscalNumber, receiptFiscalNumber);
        var response = await _client.PostAsync(
            "cmd",
            Encoding.UTF8.GetBytes(SerializeCommand(command)),
            "application/json",
            cancellationToken);
        if (response.IsNoContent)
        {
            _logger.LogWarning("DPS Check returned no content FN={FiscalNumber} Receipt={Receipt} Status={Status}", registrar.FiscalNumber, receiptFiscalNumber, response.StatusCode);
            return null;
        }
        return Unwrap(response.Body);
    }

    /// <summary>
    /// Returns a copy already acknowledged by DPS.
    /// </summary>
    private static byte[]? TryGetRegisteredCheckCopy(FiscalDocumentCopy? local, string receiptFiscalNumber)
    {
        // A copy qualifies only if DPS acknowledged it, it has no offline fiscal number, its type
        // is in RegisteredCheckCopyTypes and its fiscal number matches exactly. Anything else
        // returns null, so the caller asks DPS.
        if (local is null || local.DeliveryStatus != "acknowledged" ||
            local.OfflineFiscalNumber is not null ||
            !RegisteredCheckCopyTypes.Contains(local.DocumentType) ||
            !string.Equals(local.FiscalNumber, receiptFiscalNumber, StringComparison.Ordinal))
        {
            return null;
        }
        return DpsFiscalProtocol.WithOrderTaxNumber(local.Payload, receiptFiscalNumber);
    }

    /// <summary>
    /// Fetches a Z-report. A stored copy is returned outright in manual offline mode or while it is
    /// not yet acknowledged, and it is also the fallback when DPS cannot be reached. Otherwise DPS
    /// is asked with an unsigned command while _unsignedZRepSupported is true, and with a signed
    /// command after a rejection or once that flag is false.
    /// </summary>
    public async Task<byte[]?> GetZReportAsync(
        string companyId,
        string fiscalNumber,
        string zFiscalNumber,
        CancellationToken cancellationToken)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        var local = _store.FindDocument(registrar.Id, zFiscalNumber);
        // Any other stored document type with the same number is ignored, so only a real zrep
        // payload can be served locally.
        if (local?.DocumentType != "zrep") local = null;
        if (local is not null && (registrar.ManualOffline || local.DeliveryStatus != "acknowledged"))
            return local.Payload;
        _logger.LogInformation("DPS ZRep request FN={FiscalNumber} Report={Report}", registrar.FiscalNumber, zFiscalNumber);
        var command = Encoding.UTF8.GetBytes(CreateZReportCommand(
            registrar.FiscalNumber, zFiscalNumber).ToJsonString(DpsCommandJson));
        DpsExchange response;
        try
        {
            if (_unsignedZRepSupported)
            {
                try
                {
                    response = await _client.PostAsync("cmd", command, "application/json", cancellationToken);
                }
                catch (DpsRejectedException rejected)
                {
                    _logger.LogInformation(rejected,
                        "DPS rejected unsigned ZRep FN={FiscalNumber} Report={Report}; retrying with a signed command",
                        registrar.FiscalNumber, zFiscalNumber);
                    response = await SignedBytesAsync(registrar, command, cancellationToken);
                    // Keep this compatibility discovery per process; a revived unsigned-capable
                    // DPS instance then gets another opportunity after the next restart.
                    _unsignedZRepSupported = false;
                }
            }
            else
            {
                response = await SignedBytesAsync(registrar, command, cancellationToken);
            }
        }
        catch (DpsTransportException exception) when (local is not null)
        {
            // Only transport failures fall back, and only when a local copy exists. A rejection of
            // the signed command, or a transport failure with no copy, propagates to the caller.
            _logger.LogWarning(exception,
                "DPS unavailable; returning the local Z-report copy. FN={FiscalNumber} Report={Report}",
                registrar.FiscalNumber, zFiscalNumber);
            return local.Payload;
        }
        if (response.IsNoContent)
        {
            _logger.LogWarning("DPS ZRep returned no content FN={FiscalNumber} Report={Report} Status={Status}", registrar.FiscalNumber, zFiscalNumber, response.StatusCode);
            return null;
        }
        return Unwrap(response.Body);
    }

    /// <summary>
    /// Builds the legacy JSON form of a closed shift's Z-report. It finds the shift in local
    /// history by its DPS id, fetches the raw report and adds the opening time, opening cash
    /// balance and the shift's last receipt. A shift without a Z-report number yields 409, and a
    /// report DPS returns no content for yields null.
    /// </summary>
    public async Task<JsonObject?> ShiftZReportJsonAsync(
        string companyId, string fiscalNumber, long shiftId, CancellationToken cancellationToken)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        var shift = FindShiftByDpsId(registrar, shiftId);
        if (string.IsNullOrWhiteSpace(shift.ZReportFiscalNumber))
        {
            throw new FiscalRequestException(409, "Z-звіт для цієї зміни ще не сформовано.");
        }

        var rawReport = await GetZReportAsync(
            registrar.CompanyId, registrar.FiscalNumber, shift.ZReportFiscalNumber, cancellationToken);
        if (rawReport is null) return null;

        // OpenedAtUtc without an offset is read as UTC. An unparsable value leaves openedAt null,
        // which drops both the opening balance and the last receipt.
        var openedAt = DateTimeOffset.TryParse(shift.OpenedAtUtc,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsedOpenedAt) ? parsedOpenedAt : (DateTimeOffset?)null;
        decimal? openingCashBalance = null;
        if (openedAt.HasValue)
        {
            try
            {
                // An InvalidDataException while computing the opening balance is logged, and the
                // report is produced with a null opening balance instead of failing.
                openingCashBalance = CalculateOpeningCashBalance(registrar.Id, openedAt.Value);
            }
            catch (InvalidDataException exception)
            {
                _logger.LogWarning(exception,
                    "Z-report opening cash balance is unavailable. FN={FiscalNumber} Shift={ShiftId}",
                    registrar.FiscalNumber, shiftId);
            }
        }
        var lastReceipt = ShiftLastReceipt(registrar, openedAt, shift.ClosedAtUtc);
        var report = DpsFiscalProtocol.ToLegacyZReportJson(
            rawReport, shift.DpsShiftId, shift.ZReportFiscalNumber,
            openedAt, shift.OpenName, openingCashBalance, lastReceipt);

        // Copies finishBalance into sumCash.sum so the cash total shows the closing balance.
        // DeepClone is required because a JsonNode that already has a parent cannot be attached to
        // a second one.
        if (report?["sumCash"] is JsonObject sumCash && report["finishBalance"] is { } finishBalance)
        {
            sumCash["sum"] = finishBalance.DeepClone();
        }
        return report;
    }

    /// <summary>
    /// Renders the same Z-report as plain text at the given line width through
    /// FiscalZReportFormatter. Here an unknown opening time gives an opening balance of 0 rather
    /// than null, and exceptions from CalculateOpeningCashBalance reach the caller.
    /// </summary>
    public async Task<string?> ShiftZReportTextAsync(
        string companyId, string fiscalNumber, long shiftId,
        CancellationToken cancellationToken, int width = FiscalZReportFormatter.LineWidth)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        var shift = FindShiftByDpsId(registrar, shiftId);
        if (string.IsNullOrWhiteSpace(shift.ZReportFiscalNumber))
        {
            throw new FiscalRequestException(409, "Z-звіт для цієї зміни ще не сформовано.");
        }

        var rawReport = await GetZReportAsync(
            registrar.CompanyId, registrar.FiscalNumber, shift.ZReportFiscalNumber, cancellationToken);
        if (rawReport is null) return null;

        var openedAt = DateTimeOffset.TryParse(shift.OpenedAtUtc,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed) ? parsed : (DateTimeOffset?)null;
        decimal openingCashBalance = openedAt.HasValue
            ? CalculateOpeningCashBalance(registrar.Id, openedAt.Value)
            : 0m;
        return FiscalZReportFormatter.Render(
            rawReport, shift.ZReportFiscalNumber, openedAt,
            openingCashBalance, ShiftLastReceipt(registrar, openedAt, shift.ClosedAtUtc), width);
    }

    public FiscalReportLastReceipt? ShiftLastReceipt(
        string companyId, string fiscalNumber, DateTimeOffset? openedAt, string? closedAtUtc) =>
        ShiftLastReceipt(RequireRegistrar(companyId, fiscalNumber), openedAt, closedAtUtc);

    /// <summary>
    /// Without an opening time there is no window to search. A null or unparsable close time treats
    /// the shift as still running, so the window ends at the current UTC time.
    /// </summary>
    private FiscalReportLastReceipt? ShiftLastReceipt(
        FiscalRegistrarRecord registrar, DateTimeOffset? openedAt, string? closedAtUtc)
    {
        if (!openedAt.HasValue) return null;
        var close = DateTimeOffset.TryParse(
            closedAtUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var parsedClose)
            ? parsedClose
            : DateTimeOffset.UtcNow;
        return _store.GetLastShiftReceipt(registrar.Id, openedAt.Value, close);
    }

    /// <summary>
    /// Gathers what an X-report of the open shift needs. The opening time comes from the state
    /// JSON, then the totals JSON, then the store's latest shift opening, and a 409 is thrown if
    /// all three are missing. Service cash-in and cash-out sums are counted in the store from
    /// opening to now, and ResolveServiceTotals combines them with the DPS totals.
    /// </summary>
    public CurrentShiftReportContext CurrentShiftReportContext(
        string companyId, string fiscalNumber, JsonNode? totals, JsonNode? state)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        var openedAt = BrilelorShiftClosureBuilder.ReadOpeningTime(state)
            ?? BrilelorShiftClosureBuilder.ReadOpeningTime(totals)
            ?? _store.GetLatestShiftOpeningTime(registrar.Id)
            ?? throw new FiscalRequestException(
                409, "Не вдалося визначити час відкриття зміни для перенесення залишку готівки.");
        // One timestamp bounds both service-total queries and the last-receipt lookup, so all
        // three cover the same window.
        var reportTime = DateTimeOffset.UtcNow;
        (decimal CashSum, int Count) cashIn;
        (decimal CashSum, int Count) cashOut;
        try
        {
            cashIn = _store.GetShiftServiceTotals(registrar.Id, "cash-in", openedAt, reportTime);
            cashOut = _store.GetShiftServiceTotals(registrar.Id, "cash-out", openedAt, reportTime);
        }
        catch (InvalidDataException)
        {
            // A store read failure becomes a 409 so the caller gets a request error rather than a
            // data exception.
            throw new FiscalRequestException(409,
                "Не вдалося визначити суму службових внесень і видач у поточній зміні.");
        }

        return new CurrentShiftReportContext(
            openedAt,
            CalculateOpeningCashBalance(registrar.Id, openedAt),
            _store.GetLastShiftReceipt(registrar.Id, openedAt, reportTime),
            ResolveServiceTotals(totals, cashIn.CashSum, cashOut.CashSum));
    }

    /// <summary>
    /// True when the saved state has ShiftState 1 but a ShiftId that is absent or not positive.
    /// </summary>
    private static bool CurrentShiftAwaitsDpsShiftId(FiscalRegistrarRecord registrar)
    {
        var state = string.IsNullOrWhiteSpace(registrar.StateJson)
            ? null
            : JsonNode.Parse(registrar.StateJson);
        return ReadLong(state, "ShiftState") == 1L && !(ReadLong(state, "ShiftId") > 0L);
    }

    /// <summary>
    /// Produces an X-report by running the DPS totals through the Z-report builder and the legacy
    /// JSON conversion. No report fiscal number is passed, and the draft's cashier is used as the
    /// opener name. The sumCash adjustment below matches ShiftZReportJsonAsync.
    /// </summary>
    internal static JsonObject BuildXReportJson(
        FiscalDocumentDraft draft,
        JsonNode? totals,
        string? dpsShiftId,
        DateTimeOffset? openedAt,
        decimal? openingCashBalance,
        FiscalReportLastReceipt? lastReceipt,
        (decimal CashIn, decimal CashOut) serviceTotals)
    {
        var report = DpsFiscalProtocol.ToLegacyZReportJson(
            DpsFiscalProtocol.BuildZReport(
                draft, ReadTotals(totals), serviceTotals.CashIn, serviceTotals.CashOut),
            dpsShiftId, null, openedAt, draft.Cashier, openingCashBalance, lastReceipt);

        if (report?["sumCash"] is JsonObject sumCash && report["finishBalance"] is { } finishBalance)
            sumCash["sum"] = finishBalance.DeepClone();
        return report!;
    }

    public decimal ShiftOpeningCashBalance(
        string companyId, string fiscalNumber, DateTimeOffset openedAt)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        return CalculateOpeningCashBalance(registrar.Id, openedAt);
    }
    /// <summary>
    /// A registrar counts as testing if either its own flag or the global option is set.
    /// </summary>
    public bool IsTestingMode(FiscalRegistrarRecord registrar) => registrar.Testing || _options.TestingMode;

    public int CountLocalDocuments(string? companyId, string? fiscalNumber, bool onlyNotUploaded)
        => _store.CountDocuments(RequireRegistrar(companyId, fiscalNumber).Id, onlyNotUploaded);

    public IReadOnlyList<HistoryDocumentRecord> ListLocalDocuments(
        string? companyId, string? fiscalNumber, DateTimeOffset? from, DateTimeOffset? to, int skip, int take)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        return _store.ListRegisterDocuments(OwnerId, registrar.CompanyId, registrar.FiscalNumber, from, to, null, skip, take);
    }

    /// <summary>
    /// Compares the id as an invariant decimal string with the stored text, so 12345 matches
    /// "12345" but not a stored value with leading zeros. No match gives 404.
    /// </summary>
    private HistoryShiftRecord FindShiftByDpsId(FiscalRegistrarRecord registrar, long shiftId)
    {
        var dpsShiftId = shiftId.ToString(CultureInfo.InvariantCulture);
        return _store.ListRegisterShifts(OwnerId, registrar.CompanyId, registrar.FiscalNumber)
            .FirstOrDefault(shift => shift.DpsShiftId == dpsShiftId)
            ?? throw new FiscalRequestException(404, "Зміну ДПС не знайдено.");
    }

    /// <summary>
    /// DPS totals of the open shift (X report); null while the register works offline.
    /// </summary>
    public async Task<JsonNode?> CurrentShiftTotalsAsync(string? companyId, string? fiscalNumber, CancellationToken cancellationToken)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        // Offline registers never query DPS, which is also why CurrentShiftXReportJsonAsync
        // returns null for them.
        if (registrar.ManualOffline)
        {
            return null;
        }
        // LastShiftTotals is sent as a signed command with a new UID on every call.
        return await SignedCommandAsync(registrar, new JsonObject
        {
            ["Command"] = "LastShiftTotals",
            ["NumFiscal"] = RegistrarNumber(registrar.FiscalNumber),
            ["UID"] = NewUid()
        }, cancellationToken);
    }

    /// <summary>
    /// Returns null when the totals are null. Otherwise it resolves the registrar again to read its
    /// saved state and builds the report context from the totals and state. A draft created with
    /// NextLocalNumber supplies fields such as the cashier, and the shift id is read from the state
    /// as text.
    /// </summary>
    public async Task<JsonObject?> CurrentShiftXReportJsonAsync(string? companyId, string? fiscalNumber, CancellationToken cancellationToken)
    {
        var totals = await CurrentShiftTotalsAsync(companyId, fiscalNumber, cancellationToken);
        if (totals is null)
        {
            return null;
        }
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        var state = string.IsNullOrWhiteSpace(registrar.StateJson) ? null : JsonNode.Parse(registrar.StateJson);
        var context = CurrentShiftReportContext(registrar.CompanyId, registrar.FiscalNumber, totals, state);
        return BuildXReportJson(
            CreateDraft(registrar, 0, null, registrar.NextLocalNumber, false),
            totals,
            ReadString(state, "ShiftId"),
            context.OpenedAt,
            context.OpeningCashBalance,
            context.LastReceipt,
            context.ServiceTotals);
    }

    /// <summary>
    /// Asks DPS for the shifts in the range, sending both ends in round-trip ISO 8601 format with
    /// their offsets.
    /// </summary>
    public async Task<JsonNode?> ShiftsAsync(
        string? companyId, string? fiscalNumber, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        return await SignedCommandAsync(registrar, new JsonObject
        {
            ["Command"] = "Shifts",
            ["NumFiscal"] = RegistrarNumber(registrar.FiscalNumber),
            ["From"] = from.ToString("O", CultureInfo.InvariantCulture),
            ["To"] = to.ToString("O", CultureInfo.InvariantCulture),
            ["UID"] = NewUid()
        }, cancellationToken);
    }

    /// <summary>
    /// Optional filters are added only when usable. dpsShiftId must be plain digits, because
    /// NumberStyles.None rejects signs, spaces and separators, and a blank open-shift number is
    /// left out.
    /// </summary>
    public async Task<JsonNode?> DocumentsAsync(
        string companyId, string fiscalNumber, string? dpsShiftId, string? openShiftFiscalNumber, CancellationToken cancellationToken)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        var command = new JsonObject
        {
            ["Command"] = "Documents",
            ["NumFiscal"] = RegistrarNumber(registrar.FiscalNumber),
            ["UID"] = NewUid()
        };
        if (long.TryParse(dpsShiftId, NumberStyles.None, CultureInfo.InvariantCulture, out var shiftId))
            command["ShiftId"] = shiftId;
        if (!string.IsNullOrWhiteSpace(openShiftFiscalNumber))
            command["OpenShiftFiscalNum"] = openShiftFiscalNumber;
        return await SignedCommandAsync(registrar, command, cancellationToken);
    }

    /// <summary>
    /// One background pass over the registers in manual offline mode: queued documents go to DPS and
    /// the register returns online when the licence allows. Each register is retried at most once per
    /// OfflineSyncRetryDelay unless force is set.
    /// </summary>
    public async Task SynchronizeOfflineRegistrarsAsync(CancellationToken cancellationToken, bool force)
    {
        // The next-attempt time is recorded before the attempt, so a failed pass, or a registrar
        // skipped for having no owner, still waits OfflineSyncRetryDelay unless force is set.
        foreach (var registrar in _store.ListAllManualOfflineRegistrars())
        {
            var now = DateTimeOffset.UtcNow;
            if (!force && _nextSyncAttempt.TryGetValue(registrar.Id, out var next) && next > now)
            {
                continue;
            }
            _nextSyncAttempt[registrar.Id] = now + OfflineSyncRetryDelay;
            var ownerIdentityId = _store.GetCompanyOwnerIdentityId(registrar.CompanyId);
            if (ownerIdentityId is null)
            {
                continue;
            }
            // Runs the sync as the company's owner. The scope is disposed at the end of each loop
            // iteration, so each registrar gets its own owner context.
            using var owner = _accountContext.UseOwner(ownerIdentityId);
            try
            {
                await EnsureOnlineLicenseVerifiedAsync(registrar, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Any failure is logged and the loop moves on to the next register, except
                // cancellation of this pass's own token, which propagates and ends the loop.
                _logger.LogWarning(exception, "Offline synchronization failed; retrying later. FN={FiscalNumber}", registrar.FiscalNumber);
            }
        }
    }
}
