/*
 * Manages a fiscal registrar's shift against the DPS: it reports whether a shift is open and how
 * much cash it holds, switches between online and manual offline work, and closes the shift with a
 * Z-report. The public entry points take the registrar's lock first and reload the record. They
 * reload it again after any call that may change it, because sending documents or entering offline
 * can flip ManualOffline partway through. Cash balances come from DPS shift totals when the DPS is
 * reachable, and otherwise from locally stored fiscal documents plus a stored opening balance.
 * Closing a shift runs an optional cash-out, the Z-report, the close-shift check, a history row
 * and an outbox report, in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class FiscalService
{
    /// <summary>
    /// Builds the operator's view of a registrar: whether a shift is open, its cash balance, and
    /// whether that balance can be relied on. State comes from the stored JSON in manual offline,
    /// and otherwise from a fresh DPS request that falls back to the stored JSON on transport
    /// failure. Cash is taken from DPS totals when possible and otherwise recomputed from local
    /// documents. Errors are returned as text rather than thrown, except a missing state.
    /// </summary>
    private async Task<FiscalOperatorState> ReadOperatorStateWithinLockAsync(
        FiscalRegistrarRecord registrar,
        CancellationToken cancellationToken)
    {
        JsonNode totals = null;
        bool dpsUnavailable = false;
        JsonNode state;
        // Manual offline with a stored state never contacts the DPS; offline without a stored
        // state still goes through the DPS request below.
        if (registrar.ManualOffline && registrar.StateJson != null)
        {
            state = JsonNode.Parse(registrar.StateJson);
        }
        else
        {
            try
            {
                // The generation and timestamp are captured before the network call, so they
                // describe when the request began, and are handed to RememberState with the
                // result; the reload afterwards picks up what RememberState stored.
                long generation = CachedStateGeneration(registrar.Id);
                long fetchedAt = System.Diagnostics.Stopwatch.GetTimestamp();
                state = await SignedCommandAsync(registrar, StateCommand(registrar), cancellationToken);
                RememberState(registrar, state, generation, fetchedAt);
                registrar = Reload(registrar);
            }
            catch (DpsTransportException ex) when (registrar.StateJson != null)
            {
                // The when filter lets a transport failure propagate if no state was ever stored.
                // With a stored state, the flag set here later suppresses the totals request and
                // marks the locally computed balance as known.
                _logger.LogWarning(ex, "DPS unavailable; operator state uses the last known register state. FN={FiscalNumber}", registrar.FiscalNumber);
                state = JsonNode.Parse(registrar.StateJson);
                dpsUnavailable = true;
            }
        }
        if (state == null)
        {
            throw new FiscalRequestException(409, "ДПС не повернув стан ПРРО.");
        }
        // A null ShiftState also fails the comparison with 1 (lifted nullable comparison), so an
        // absent value is reported as no open shift, with no balance.
        long? shiftState = ReadLong(state, "ShiftState");
        if (shiftState != 1)
        {
            return new FiscalOperatorState(false, null, registrar.ManualOffline, false, null);
        }
        string cashBalanceError = null;
        // Totals are requested only when the DPS answered the state request; each failure kind is
        // logged and turned into an operator message instead of aborting.
        if (!registrar.ManualOffline && !dpsUnavailable)
        {
            try
            {
                totals = await SignedCommandAsync(registrar, new JsonObject { ["Command"] = "LastShiftTotals", ["NumFiscal"] = RegistrarNumber(registrar.FiscalNumber), ["UID"] = NewUid() }, cancellationToken);
            }
            catch (DpsTransportException ex)
            {
                _logger.LogWarning(ex, "Unable to retrieve DPS cash totals for operator state. FN={FiscalNumber}", registrar.FiscalNumber);
                cashBalanceError = "ДПС не повернула підсумки готівки.";
            }
            catch (DpsRejectedException exception)
            {
                _logger.LogWarning(exception, "DPS rejected operator cash totals request. FN={FiscalNumber}", registrar.FiscalNumber);
                cashBalanceError = "ДПС відхилила запит підсумків готівки.";
            }
            catch (Exception exception) when (exception is FiscalRequestException || exception is UapkiUnavailableException || exception is IssuerDiscoveryException || exception is UapkiException || exception is InvalidDataException || exception is JsonException)
            {
                _logger.LogWarning(exception, "Unable to read DPS cash totals for operator state. FN={FiscalNumber}", registrar.FiscalNumber);
                cashBalanceError = "Не вдалося отримати підсумки готівки з ДПС.";
            }
        }
        decimal? cashBalance = null;
        bool cashBalanceKnown = false;
        bool cashBalanceRejected = false;
        // A negative DPS cash sum is rejected: its message replaces any earlier one and the local
        // recalculation below is skipped. A missing sum leaves cashBalance null and falls through
        // to the local calculation.
        if (!registrar.ManualOffline && totals != null)
        {
            try
            {
                cashBalance = ReadCashBalance(totals);
                cashBalanceKnown = cashBalance.HasValue;
            }
            catch (FiscalRequestException exception)
            {
                cashBalanceError = exception.Message;
                cashBalanceRejected = true;
            }
        }
        if (!cashBalance.HasValue && !cashBalanceRejected)
        {
            try
            {
                // Opening time comes from the DPS state first, then from the latest locally
                // recorded opening; if neither exists, the InvalidDataException thrown here is
                // caught below. The last argument is true only when the DPS state supplied the
                // time.
                DateTimeOffset? stateOpeningTime = BrilelorShiftClosureBuilder.ReadOpeningTime(state);
                DateTimeOffset openedAt = stateOpeningTime ?? _store.GetLatestShiftOpeningTime(registrar.Id) ?? throw new InvalidDataException("Не вдалося визначити початок відкритої зміни.");
                cashBalance = CalculateLocalCashBalance(registrar, totals, openedAt, DateTimeOffset.UtcNow, stateOpeningTime.HasValue);
                // The local result counts as known when offline, when the DPS was unreachable for
                // state, or when totals were received. If the online totals request failed, a
                // balance is still returned but marked unknown, and the earlier error text is
                // cleared.
                cashBalanceKnown = registrar.ManualOffline || dpsUnavailable || totals != null;
                cashBalanceError = null;
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is FormatException || exception is XmlException || exception is SqliteException)
            {
                _logger.LogWarning(exception, "Unable to calculate operator cash balance. FN={FiscalNumber}", registrar.FiscalNumber);
                cashBalanceError = "Не вдалося визначити залишок готівки за локальними фіскальними документами: " + exception.Message;
            }
        }
        return new FiscalOperatorState(true, cashBalance, registrar.ManualOffline, cashBalanceKnown, cashBalanceError);
    }

    /// <summary>
    /// Starts a manual offline session, but only inside an open shift. Does nothing if the
    /// registrar is already offline after reloading under the lock.
    /// </summary>
    public async Task SetOfflineAsync(string companyId, string fiscalNumber, CancellationToken cancellationToken)
    {
        FiscalRegistrarRecord registrar = RequireRegistrar(companyId, fiscalNumber);
        await using Releaser gate = await LockAsync(registrar.Id, cancellationToken);
        registrar = Reload(registrar);
        if (!registrar.ManualOffline)
        {
            JsonNode state = null;
            try
            {
                // A null response becomes a 409, so an empty answer is not treated like a
                // transport failure.
                state = await SignedCommandAsync(registrar, StateCommand(registrar), cancellationToken) ?? throw new FiscalRequestException(409, "ДПС не повернув стан ПРРО.");
                RememberState(registrar, state, null, 0L);
                registrar = Reload(registrar);
            }
            catch (DpsTransportException ex)
            {
                // Without the DPS, the last stored shift state decides. The state variable stays
                // null on this path, so both checks below are skipped.
                if (!LastKnownShiftOpen(registrar))
                {
                    throw new FiscalRequestException(409, "ДПС недоступна, а остання відома зміна не відкрита. Офлайн-сесію можна почати лише у відкритій зміні.");
                }
                _logger.LogWarning(ex, "DPS unavailable; starting offline session from the last known open shift. FN={FiscalNumber}", registrar.FiscalNumber);
            }
            if (state != null)
            {
                long? shiftState = ReadLong(state, "ShiftState");
                if (shiftState != 1)
                {
                    throw new FiscalRequestException(409, "Офлайн-сесію можна почати лише у відкритій зміні.");
                }
            }
            // Refused only when the DPS explicitly reported OfflineSupported as false and no
            // offline session data exists; a missing property or an unfetched state does not block
            // the switch.
            if (state?["OfflineSupported"] != null && !ReadBool(state, "OfflineSupported") && !HasOfflineSessionData(registrar))
            {
                throw new FiscalRequestException(409, "ПРРО зареєстровано в ДПС без можливості роботи в офлайн-режимі (OfflineSupported=false). Подайте до ДПС зміни до реєстрації ПРРО (форма № 1-ПРРО) з ознакою роботи в офлайн-режимі.");
            }
            await EnterOfflineWithinLockAsync(registrar, "manual", cancellationToken);
        }
    }

    /// <summary>
    /// Returns from manual offline while holding both the registrar lock and the delivery lock,
    /// taken in that order. It repairs offline Z-reports and delivers queued packages before
    /// checking the license and before finishing the offline session.
    /// </summary>
    public async Task SetOnlineAsync(string companyId, string fiscalNumber, CancellationToken cancellationToken)
    {
        // IgnoreKnedpOutage is set before any lock is taken or request is made in this call.
        IgnoreKnedpOutage.Value = true;
        FiscalRegistrarRecord registrar = RequireRegistrar(companyId, fiscalNumber);
        await using Releaser gate = await LockAsync(registrar.Id, cancellationToken);
        await using Releaser delivery = await DeliveryLockAsync(registrar.Id, cancellationToken);
        registrar = Reload(registrar);
        // Dropped so later reads request a fresh state from the DPS instead of reusing a value
        // cached while offline.
        InvalidateCachedState(registrar.Id);
        if (registrar.ManualOffline)
        {
            await RepairOfflineZReportsWithinLocksAsync(registrar, cancellationToken);
        }
        await SendPendingPackagesAsync(registrar, cancellationToken);
        // Sending packages can change the record, so ManualOffline is read again before deciding
        // whether the license must be checked.
        registrar = Reload(registrar);
        if (registrar.ManualOffline)
        {
            // An exception from the license check leaves the registrar offline, because the
            // offline session is then never finished.
            await EnsureLicenseAllowsOnlineAsync(registrar, cancellationToken);
        }
        // throwOnFailure is false, so a failure to finish the session does not surface from this
        // method; the registrar's pending sync-attempt entry is still removed.
        await FinishOfflineSessionWithinLocksAsync(Reload(registrar), cancellationToken, throwOnFailure: false);
        _nextSyncAttempt.TryRemove(registrar.Id, out _);
    }

    /// <summary>
    /// Only a ForceOffline decision triggers any work. A license sync is attempted and its
    /// recognized failures are logged. The decision is then evaluated again on the reloaded record,
    /// and if it is still ForceOffline a 409 keeps the register offline.
    /// </summary>
    private async Task EnsureLicenseAllowsOnlineAsync(FiscalRegistrarRecord registrar, CancellationToken cancellationToken)
    {
        if (_licenseGate.Evaluate(registrar).Kind != BrilelorLicenseDecisionKind.ForceOffline)
{
    return;
    }
        try
        {
            await _licenseGate.CheckLicenseAsync(registrar, cancellationToken);
        }
        catch (Exception exception) when (BrilelorLicenseGate.IsBrilelorCheckFailure(exception))
        {
            _logger.LogWarning(exception, "Brilelor license sync failed while returning online. FN={FiscalNumber}", new object[1] { registrar.FiscalNumber });
        }
        if (_licenseGate.Evaluate(Reload(registrar)).Kind == BrilelorLicenseDecisionKind.ForceOffline)
{
    throw new FiscalRequestException(409, "Немає зв'язку з Brilelor для підтвердження ліцензії — каса лишається в офлайн-режимі. Перевірте доступ до brilelor.example і повторіть спробу.");
    }
    }

    /// <summary>
    /// Opening a shift is an ordinary operational document, sent with "open-shift" and 100 and no
    /// extra payload.
    /// </summary>
    public Task<string> OpenShiftAsync(string companyId, string fiscalNumber, CancellationToken cancellationToken) => SendOperationalDocumentAsync(companyId, fiscalNumber, "open-shift", 100, null, null, cancellationToken);

    /// <summary>
    /// Closes without forcing a cash withdrawal; the company's automatic withdrawal setting may
    /// still apply.
    /// </summary>
    public Task<string> CloseShiftAsync(string companyId, string fiscalNumber, CancellationToken cancellationToken) => CloseShiftAsync(companyId, fiscalNumber, false, cancellationToken);

    /// <summary>
    /// Closes the open shift under the registrar lock. If cash remains and withdrawal is automatic
    /// or forced, a cash-out receipt zeroes it first. The Z-report and close-shift check are then
    /// sent, the closing balance and a history row are stored, and a shift-closure report is
    /// queued. Returns the DPS shift id if known, else the close-shift fiscal number, else the
    /// Z-report number.
    /// </summary>
    public async Task<string> CloseShiftAsync(string companyId, string fiscalNumber, bool forceCashWithdrawal, CancellationToken cancellationToken)
    {
        ZReportTotals reportTotals;
        (decimal ServiceInput, decimal ServiceOutput) serviceTotals;
        FiscalRegistrarRecord registrar = RequireRegistrar(companyId, fiscalNumber);
        await using (await LockAsync(registrar.Id, cancellationToken))
        {
            registrar = Reload(registrar);
            // A null setting means the company was not found, which is reported as 404 before any
            // DPS work.
            bool automaticCashWithdrawal = _store.GetAutomaticCashWithdrawal(OwnerId, registrar.CompanyId) ?? throw new FiscalRequestException(404, "Компанію не знайдено.");
            // When the license gate forces offline and the registrar may enter offline, the
            // closure continues in offline mode without opening a new shift.
            if (!registrar.ManualOffline && _licenseGate.Evaluate(registrar).Kind == BrilelorLicenseDecisionKind.ForceOffline && CanEnterOffline(registrar, false))
            {
                _licenseGate.TriggerBackgroundSync(registrar);
                registrar = await EnterLicenseOfflineAsync(registrar, openShiftIfClosed: false, cancellationToken);
            }
            JsonNode totals = null;
            if (!registrar.ManualOffline)
            {
                try
                {
                    totals = await SignedCommandAsync(registrar, new JsonObject { ["Command"] = "LastShiftTotals", ["NumFiscal"] = RegistrarNumber(registrar.FiscalNumber), ["UID"] = NewUid() }, cancellationToken);
                }
                catch (DpsTransportException ex) when (LastKnownShiftOpen(registrar) && HasOfflineSessionData(registrar))
                {
                    // Only transport failures with an open last-known shift and existing offline
                    // session data switch to offline here; other failures propagate and leave the
                    // shift open.
                    _logger.LogWarning(ex, "DPS unavailable while closing the shift; closing it offline. FN={FiscalNumber}", registrar.FiscalNumber);
                    registrar = await EnterOfflineWithinLockAsync(registrar, "shift closure", cancellationToken);
                }
            }
            // With no withdrawal to run first, missing totals fail immediately; when a withdrawal
            // is enabled, the later totals check reports the failure instead.
            if (!registrar.ManualOffline && totals == null && !automaticCashWithdrawal && !forceCashWithdrawal)
            {
                throw new FiscalRequestException(409, "ДПС не повернув підсумки зміни для Z-звіту.");
            }
            if (registrar.ManualOffline && !LastKnownShiftOpen(registrar))
            {
                throw new FiscalRequestException(409, "Зміну не відкрито.");
            }
            // The stored state is the fallback. An online refresh replaces it, and refresh
            // failures are only logged, because this state feeds the report, the history row and
            // the opening time.
            JsonNode state = ((registrar.StateJson != null) ? JsonNode.Parse(registrar.StateJson) : null);
            if (!registrar.ManualOffline)
            {
                try
                {
                    state = await SignedCommandAsync(registrar, StateCommand(registrar), cancellationToken);
                    RememberState(registrar, state, null, 0L);
                }
                catch (DpsTransportException exception)
                {
                    _logger.LogWarning(exception, "Unable to read DPS shift context for Brilelor report. FN={FiscalNumber}", registrar.FiscalNumber);
                }
                catch (DpsRejectedException exception)
                {
                    _logger.LogWarning(exception, "DPS rejected shift-context request for Brilelor report. FN={FiscalNumber}", registrar.FiscalNumber);
                }
            }
            DateTimeOffset closedAt = DateTimeOffset.UtcNow;
            // Uses the same order as the operator view: DPS state first, then the local record. A
            // missing opening time fails the closure, since the balance and service totals both
            // need the shift window.
            DateTimeOffset openingTime = BrilelorShiftClosureBuilder.ReadOpeningTime(state) ?? _store.GetLatestShiftOpeningTime(registrar.Id) ?? throw new FiscalRequestException(409, "Не вдалося визначити час відкриття зміни для підрахунку службових внесень.");
            // An online closure must have DPS totals at this point, even when a withdrawal was
            // enabled.
            if (totals == null && !registrar.ManualOffline)
            {
                throw new FiscalRequestException(409, "Не вдалося отримати підсумки ДПС або підтвердити локальний залишок готівки. Зміну не закрито.");
            }
            decimal cashBalance;
            try
            {
                cashBalance = CalculateLocalCashBalance(registrar, totals, openingTime, closedAt);
            }
            catch (InvalidDataException exception)
            {
                _logger.LogWarning(exception, "Unable to calculate a reliable local cash balance. FN={FiscalNumber}", registrar.FiscalNumber);
                throw new FiscalRequestException(409, "Не вдалося достовірно визначити залишок готівки. Зміну не закрито.");
            }
            // A negative local balance stops the closure before anything is fiscalized.
            if (cashBalance < 0m)
            {
                throw new FiscalRequestException(409, "Залишок готівки не може бути від'ємним. Зміну не закрито.");
            }
            // Rounded to two decimals with banker's rounding: 12.345 becomes 12.34 and 12.355
            // becomes 12.36.
            cashBalance = Math.Round(cashBalance, 2, MidpointRounding.ToEven);
            // The whole rounded balance is withdrawn as a single cash payment with no products or
            // taxes, so the Z-report sees an empty drawer.
            if ((automaticCashWithdrawal || forceCashWithdrawal) && cashBalance > 0m)
            {
                if (!registrar.ManualOffline)
                {
                    await _licenseGate.CheckBeforeFiscalizationAsync(registrar, cancellationToken);
                }
                FiscalReceiptInput input = new FiscalReceiptInput(cashBalance, cashBalance, null, null, null, null, null, null, null, null, null, Array.Empty<FiscalProductDraft>(), new List<FiscalPaymentDraft> { new FiscalPaymentDraft(0, "Готівка", cashBalance, cashBalance, 0m, null) }, Array.Empty<FiscalTaxDraft>());
                // canFallBackOffline lets the cash-out itself switch the registrar offline. That
                // is why the record is reloaded and ManualOffline is tested again before totals
                // are refetched.
                await SendDocumentCoreAsync(registrar, "cash-out", 0, 4, (FiscalDocumentDraft draft) => DpsFiscalProtocol.BuildCheck(WithReceipt(draft, input)), canFallBackOffline: true, cancellationToken);
                registrar = Reload(registrar);
                _logger.LogInformation("Automatically fiscalized cash withdrawal before shift closure. FN={FiscalNumber} Amount={Amount}", registrar.FiscalNumber, cashBalance);
                cashBalance = 0m;
                // closedAt moves past the cash-out so the service-totals window below includes it.
                // Totals are refetched because the earlier ones predate the withdrawal.
                closedAt = DateTimeOffset.UtcNow;
                if (!registrar.ManualOffline)
                {
                    totals = (await SignedCommandAsync(registrar, new JsonObject { ["Command"] = "LastShiftTotals", ["NumFiscal"] = RegistrarNumber(registrar.FiscalNumber), ["UID"] = NewUid() }, cancellationToken)) ?? throw new FiscalRequestException(409, "ДПС не повернув оновлені підсумки зміни після службової видачі. Повторіть Z-звіт.");
                }
            }
            (decimal CashSum, int Count) cashInTotals;
            (decimal CashSum, int Count) cashOutTotals;
            try
            {
                // Local cash-in and cash-out sums within the shift window; an unreadable document
                // aborts the closure before the Z-report.
                cashInTotals = _store.GetShiftServiceTotals(registrar.Id, "cash-in", openingTime, closedAt);
                cashOutTotals = _store.GetShiftServiceTotals(registrar.Id, "cash-out", openingTime, closedAt);
            }
            catch (InvalidDataException)
            {
                throw new FiscalRequestException(409, "Не вдалося визначити суму службових внесень і видач у поточній зміні.");
            }
            // The resolved values go into the Z-report; a difference from the local sums is only
            // logged.
            serviceTotals = ResolveServiceTotals(totals, cashInTotals.CashSum, cashOutTotals.CashSum);
            if (serviceTotals.ServiceInput != cashInTotals.CashSum || serviceTotals.ServiceOutput != cashOutTotals.CashSum)
            {
                _logger.LogWarning("Local cash service totals differ from DPS shift totals. FN={FiscalNumber} LocalInput={LocalInput} DpsInput={DpsInput} LocalOutput={LocalOutput} DpsOutput={DpsOutput}", registrar.FiscalNumber, cashInTotals.CashSum, serviceTotals.ServiceInput, cashOutTotals.CashSum, serviceTotals.ServiceOutput);
            }
            // Offline with no DPS totals, the Z totals are rebuilt from the local closure
            // documents in the window; a failure aborts before any Z-report is sent.
            reportTotals = ReadTotals(totals);
            if (totals == null && registrar.ManualOffline)
            {
                try
                {
                    reportTotals = DpsFiscalProtocol.AggregateLocalZTotals(_store.GetShiftClosureDocuments(registrar.Id, openingTime, closedAt).Select((BrilelorShiftFiscalDocument document) => (document.DocumentType, document.Payload)).ToArray());
                }
                catch (InvalidDataException exception)
                {
                    _logger.LogWarning(exception, "Offline Z-report totals cannot be rebuilt from local receipts. FN={FiscalNumber}", registrar.FiscalNumber);
                    throw new FiscalRequestException(409, "Не вдалося підрахувати продажі зміни для офлайн-Z-звіту. Зміну не закрито; закрийте її після відновлення зв'язку з ДПС.");
                }
            }
            // A missing cash section becomes zero sum and zero count, so the Z-report always
            // carries one.
            reportTotals = reportTotals with
            {
                Cash = reportTotals.Cash ?? new ZCashTotals(0m, 0)
            };
            // Unlike the cash-out, the Z-report and the close-shift check may not fall back to
            // offline, and the record is reloaded after each send.
            string zFiscalNumber = await SendDocumentCoreAsync(registrar, "zrep", 0, null, (FiscalDocumentDraft draft) => DpsFiscalProtocol.BuildZReport(draft, reportTotals, serviceTotals.ServiceInput, serviceTotals.ServiceOutput), canFallBackOffline: false, cancellationToken);
            // A failure to store the closing balance is only logged, because the Z-report is
            // already fiscalized.
            if (!_store.SaveZReportCashBalance(registrar.Id, zFiscalNumber, cashBalance))
            {
                _logger.LogWarning("Closing cash balance of the Z-report was not recorded. FN={FiscalNumber} ZReport={ZReport} Balance={Balance}", registrar.FiscalNumber, zFiscalNumber, cashBalance);
            }
            registrar = Reload(registrar);
            string closeFiscalNumber = await SendDocumentCoreAsync(registrar, "close-shift", 101, null, (FiscalDocumentDraft draft) => DpsFiscalProtocol.BuildCheck(draft), canFallBackOffline: false, cancellationToken);
            registrar = Reload(registrar);
            // After the close-shift check, the shift is marked closed locally and the license gate
            // is told it ended; offline closures also request an offline sync.
            RememberKnownShiftState(registrar, isOpen: false);
            _licenseGate.EndShift(registrar);
            if (registrar.ManualOffline)
{
    _offlineSync.Request();
    }
            string shiftId = ReadLong(state, "ShiftId")?.ToString(CultureInfo.InvariantCulture);
            // The locally stored opening fiscal number is used only when offline and the DPS state
            // has no shift id.
            string openingFiscalNumber = ReadString(state, "OpenShiftFiscalNum") ?? ((string.IsNullOrWhiteSpace(shiftId) && registrar.ManualOffline) ? _store.GetLatestShiftOpeningFiscalNumber(registrar.Id) : null);
            // A history row is written only when the shift can be identified by id or opening
            // fiscal number; the shift number falls back through several state fields to those
            // two.
            if (!string.IsNullOrWhiteSpace(shiftId) || !string.IsNullOrWhiteSpace(openingFiscalNumber))
            {
                string shiftNumber = ReadString(state, "ShiftNumber") ?? ReadString(state, "FiscalShiftNumber") ?? ReadString(state, "NumShift") ?? shiftId ?? openingFiscalNumber;
                string shiftName = ReadString(state, "Name");
                _store.UpsertHistoryShift(new HistoryShiftInsert(registrar.CompanyId, registrar.Id, shiftNumber, shiftId, openingFiscalNumber, closeFiscalNumber, zFiscalNumber, openingTime.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), closedAt.ToString("O", CultureInfo.InvariantCulture), shiftName, shiftName, ReadBool(state, "Testing") || registrar.Testing));
            }
            // Joins the registrar and Z-report fiscal numbers; for example, "4000" and "17" give
            // "4000:17".
            string reportId = registrar.FiscalNumber + ":" + zFiscalNumber;
            try
            {
                IReadOnlyList<BrilelorShiftFiscalDocument> shiftClosureDocuments = _store.GetShiftClosureDocuments(registrar.Id, openingTime, closedAt);
                // With DPS totals the online report builder is used; without them the offline
                // builder works from state and local documents only.
                ShiftClosureReport report = ((totals != null) ? BrilelorShiftClosureBuilder.Build(registrar.FiscalNumber, reportId, totals, state, closedAt, shiftClosureDocuments, openingTime) : BrilelorShiftClosureBuilder.BuildOffline(registrar.FiscalNumber, reportId, state, closedAt, shiftClosureDocuments, openingTime));
                _store.EnqueueOutbox(registrar.CompanyId, "shift-closure", JsonSerializer.Serialize(report), "queued", null);
                return shiftId ?? ((closeFiscalNumber.Length == 0) ? zFiscalNumber : closeFiscalNumber);
            }
            catch (InvalidDataException exception)
            {
                // The shift is already closed at the DPS, so incomplete report data does not
                // throw. The raw totals are queued as needs-attention, and the same id is
                // returned.
                string payload = JsonSerializer.Serialize(new
                {
                    ReportId = reportId,
                    FiscalNumber = registrar.FiscalNumber,
                    Totals = totals?.DeepClone(),
                    Offline = totals == null
                });
                _store.EnqueueOutbox(registrar.CompanyId, "shift-closure-needs-data", payload, "needs-attention", exception.Message);
                _logger.LogError(exception, "Shift closed but Brilelor report data is incomplete. CompanyId={CompanyId} FN={FiscalNumber} ReportId={ReportId}", registrar.CompanyId, registrar.FiscalNumber, reportId);
                return shiftId ?? ((closeFiscalNumber.Length == 0) ? zFiscalNumber : closeFiscalNumber);
            }
        }
    }

    /// <summary>
    /// Reads Totals.Cash.Sum using case-insensitive lookups. A negative sum throws a 409; a null
    /// sum compares false, so it is returned as null and the caller computes the balance locally.
    /// </summary>
    private static decimal? ReadCashBalance(JsonNode totals)
    {
        JsonNode cash = GetPropertyIgnoreCase(GetPropertyIgnoreCase(totals, "Totals"), "Cash");
        decimal? cashSum = ReadDecimal(cash, "Sum");
        if (cashSum < 0m)
        {
            throw new FiscalRequestException(409, "ДПС повернув від'ємний залишок готівки. Зміну не закрито.");
        }
        return cashSum;
    }

    /// <summary>
    /// Combines the shift's opening balance with its cash documents. DPS receipt counts and sale
    /// and return sums are passed along so the builder can weigh the local documents against them.
    /// The sums are null when there are no totals, and a missing Ret section counts as zero
    /// returns.
    /// </summary>
    private decimal CalculateLocalCashBalance(FiscalRegistrarRecord registrar, JsonNode totals, DateTimeOffset openedAt, DateTimeOffset closedAt, bool openingVerifiedByDps = false)
    {
        decimal openingBalance = CalculateOpeningCashBalance(registrar.Id, openedAt);
        IReadOnlyList<BrilelorShiftFiscalDocument> shiftCashBalanceDocuments = _store.GetShiftCashBalanceDocuments(registrar.Id, openedAt, closedAt);
        JsonNode totalsNode = GetPropertyIgnoreCase(totals, "Totals");
        JsonNode sales = GetPropertyIgnoreCase(totalsNode, "Real");
        JsonNode returns = GetPropertyIgnoreCase(totalsNode, "Ret");
        long? salesCount = ReadLongIgnoreCase(sales, "OrdersCount");
        long? returnsCount = ReadLongIgnoreCase(returns, "OrdersCount");
        decimal? dpsSalesTotal = ((totals != null) ? ReadDecimal(sales, "Sum") : null);
        decimal? dpsReturnsTotal = ((totals != null) ? ((returns == null) ? 0m : ReadDecimal(returns, "Sum")) : null);
        return BrilelorShiftClosureBuilder.CalculateCashBalanceFromDocuments(shiftCashBalanceDocuments, salesCount, returnsCount, openingVerifiedByDps, dpsSalesTotal, dpsReturnsTotal, openingBalance);
    }

    /// <summary>
    /// Delegates to the store's get-or-create lookup, keyed by registrar and opening time.
    /// </summary>
    private decimal CalculateOpeningCashBalance(string registrarId, DateTimeOffset openedAt) => _store.GetOrCreateShiftOpeningCashBalance(registrarId, openedAt);

    /// <summary>
    /// Floors to one decimal place, toward negative infinity: 123.47 gives 123.4, and -12.34 gives
    /// -12.4.
    /// </summary>
    public static decimal RoundDownCustomerTotal(decimal amount) => Math.Floor(amount * 10m) / 10m;

    /// <summary>
    /// The comparison is strict, so withdrawing exactly the balance is allowed: 100.00 against
    /// 100.00 passes, while 100.01 throws a 409.
    /// </summary>
    public static void ValidateCashWithdrawalAmount(decimal amount, decimal cashBalance)
    {
        if (amount > cashBalance)
        {
            throw new FiscalRequestException(409, $"Сума винесення {amount:0.00} грн перевищує залишок готівки в ПРРО {cashBalance:0.00} грн.");
        }
    }
}
