/*
 * Runs a fiscal register's DPS offline mode: entering it when DPS or the license check is
 * unreachable, numbering and signing offline documents with a control number chained by hash,
 * sending them to DPS in size-limited packages, and closing or rotating the offline session. A
 * fiscal send goes through SendOperationalDocumentAsync, which takes the per-registrar lock,
 * applies license admission and calls SendDocumentCoreAsync; that method tries DPS first and falls
 * back to StoreOfflineDocumentAsync. Offline numbers are allocated in the store and handed back
 * through RestoreOfflineNumbers whenever preparing, saving or posting a document fails. The
 * per-registrar dictionaries _nextLicenseCheck, _nextSyncAttempt and _unconfirmedOfflineEnd, plus
 * a cached DPS state, hold state between calls. Pending documents go out only after uncertain ones
 * are resolved and no offline Z-report is waiting for repair.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class FiscalService
{
    /// <summary>
    /// Decides whether a register that is offline may go back online under its license. Cheap local
    /// decisions come first; a remote check runs only when the local decision is open, and at most
    /// once per OfflineSyncRetryDelay for each registrar.
    /// </summary>
    private async Task<bool> IsLicenseAllowedForOnlineModeAsync(
        FiscalRegistrarRecord registrar,
        CancellationToken cancellationToken)
    {
        if (_licenseGate.BypassesLicenseChecks)
        {
            return true;
        }

        // The stored record is used because it may be newer than the caller's copy. The passed
        // record serves only when the store has none.
        var current = _store.GetRegistrarById(registrar.Id) ?? registrar;
        var decision = _licenseGate.Evaluate(current);
        // Since && binds tighter than ||, this reads as NotRequired, or no ticket together with a
        // stored "allowed" state.
        if (decision.Kind == BrilelorLicenseDecisionKind.NotRequired ||
            !decision.HasTicket && current.LicenseState == "allowed")
        {
            return true;
        }

        // A denial, or a ticket that still needs checking, keeps the register offline with no
        // remote call.
        if (decision.Kind == BrilelorLicenseDecisionKind.Denied ||
            decision.Kind == BrilelorLicenseDecisionKind.NeedsCheck && decision.HasTicket)
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        // Throttle: while the saved next-check time is still in the future, the answer is "stay
        // offline" and no request is made.
        if (_nextLicenseCheck.TryGetValue(registrar.Id, out var nextCheck) && nextCheck > now)
        {
            return false;
        }

        // The next allowed time is set before the call, so a failed or rejected check also waits a
        // full retry delay before the next try.
        _nextLicenseCheck[registrar.Id] = now + OfflineSyncRetryDelay;

        BrilelorLicenseResponse response;
        try
        {
            response = await _licenseGate.CheckLicenseAsync(current, cancellationToken);
        }
        catch (Exception exception) when (BrilelorLicenseGate.IsBrilelorCheckFailure(exception))
        {
            _logger.LogInformation(
                "Brilelor license check unavailable; the register stays offline. FN={FiscalNumber} Reason={Reason}",
                registrar.FiscalNumber,
                exception.Message);
            return false;
        }

        // The check may have updated the stored record, so the decision is evaluated again. With a
        // ticket that fresh decision wins; without one, the server's Allowed flag decides.
        decision = _licenseGate.Evaluate(_store.GetRegistrarById(registrar.Id) ?? current);
        var allowed = decision.HasTicket
            ? decision.Kind == BrilelorLicenseDecisionKind.Allowed
            : response.Allowed;
        if (!allowed)
        {
            _logger.LogWarning(
                "Brilelor license does not allow online mode for offline register. FN={FiscalNumber} Status={Status} Decision={Decision}",
                registrar.FiscalNumber,
                response.Status,
                decision.Reason);
            return false;
        }

        var sessionId = current.LicenseSessionId;
        // The store learns of the successful check only when a license session is open.
        if (sessionId is not null)
        {
            _store.CompleteLicenseCheck(
                registrar.Id,
                sessionId,
                success: true,
                status: response.Status,
                paymentUrl: response.PaymentLink,
                offlineAllowed: true);
        }

        // Success clears the throttle, so the next evaluation is not delayed.
        _nextLicenseCheck.TryRemove(registrar.Id, out _);
        return true;
    }

    /// <summary>
    /// Tells whether the current offline session is near its limit and should be renewed. It is due
    /// once elapsed time reaches MaxOfflineSession minus OfflineRenewLead; with a hypothetical
    /// 10-hour limit and 1-hour lead, that is from 9 hours on. A start time that cannot be parsed
    /// means "not due". Unless ignoreChainLimit is set, renewal is also allowed only while the
    /// whole chain is younger than MaxOfflineChain, and an unparsable chain start counts as
    /// allowed.
    /// </summary>
    private static bool IsOfflineRenewalDue(
        FiscalRegistrarRecord registrar,
        DateTimeOffset now,
        bool ignoreChainLimit)
    {
        if (!DateTimeOffset.TryParse(
                registrar.OfflineStartedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var sessionStarted) ||
            now - sessionStarted < DpsFiscalProtocol.MaxOfflineSession - DpsFiscalProtocol.OfflineRenewLead)
        {
            return false;
        }

        if (ignoreChainLimit)
        {
            return true;
        }

        // A register without a separate chain start treats its current session start as the chain
        // start.
        var chainStarted = registrar.OfflineChainStartedAtUtc ?? registrar.OfflineStartedAtUtc;
        return !DateTimeOffset.TryParse(
                   chainStarted,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.RoundtripKind,
                   out var started) ||
               now - started < DpsFiscalProtocol.MaxOfflineChain;
    }

    /// <summary>
    /// Ends the offline session by sending an offline-end document to DPS on its own, then records
    /// the session as complete.
    /// </summary>
    private async Task FinishOfflineSessionWithinLocksAsync(
        FiscalRegistrarRecord registrar,
        CancellationToken cancellationToken,
        bool rotating = false,
        bool throwOnFailure = true)
    {
        // The non-throwing mode calls this method again in throwing mode and logs any failure,
        // leaving the register offline. Cancellation still reaches the caller.
        if (!throwOnFailure)
        {
            try
            {
                await FinishOfflineSessionWithinLocksAsync(registrar, cancellationToken, rotating);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "DPS offline session could not be finished; register stays offline. FN={FiscalNumber}", registrar.FiscalNumber);
            }
            return;
        }

        if (!registrar.ManualOffline)
        {
            return;
        }

        // The end document must follow every pending offline document, so it cannot be sent while
        // any remain undelivered.
        if (_store.GetPendingDocuments(registrar.Id).Count > 0)
        {
            throw new InvalidOperationException("Offline documents must be delivered before the offline session ends.");
        }

        var offlineEnd = await PrepareOfflineDocumentAsync(
            registrar,
            "offline-end",
            103,
            null,
            null,
            cancellationToken);
        DpsPackageResult result;
        try
        {
            result = await PostPackageAsync(
                registrar,
                [offlineEnd.Signed],
                offlineEnd.OrderNumber,
                offlineEnd.FiscalNumber,
                cancellationToken);
        }
        catch (Exception exception)
        {
            // On any failure the allocated numbers go back to the store. After a transport error
            // DPS may or may not hold the end document, so the prepared copy is kept in
            // _unconfirmedOfflineEnd under the registrar id.
            _store.RestoreOfflineNumbers(registrar.Id, offlineEnd.OrderNumber, offlineEnd.OfflineSequence);
            if (exception is DpsTransportException)
            {
                _unconfirmedOfflineEnd[registrar.Id] = offlineEnd;
            }
            throw;
        }

        // A confirmed end replaces any earlier unconfirmed attempt.
        _unconfirmedOfflineEnd.TryRemove(registrar.Id, out _);
        SaveCopy(
            registrar,
            "offline-end",
            offlineEnd.Xml,
            offlineEnd.Signed,
            offlineEnd.Draft,
            offlineEnd.FiscalNumber,
            "acknowledged");
        CompleteOfflineSession(registrar, result, rotating);
    }

    /// <summary>
    /// Books the time spent offline and adopts any new offline session DPS returned with the
    /// package result.
    /// </summary>
    private void CompleteOfflineSession(
        FiscalRegistrarRecord registrar,
        DpsPackageResult result,
        bool rotating = false)
    {
        var current = _store.GetRegistrarById(registrar.Id) ?? registrar;
        // Elapsed time is taken from the stored session start; if that cannot be parsed, zero is
        // booked.
        var elapsed = DateTimeOffset.TryParse(
            current.OfflineStartedAtUtc,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var started)
            ? DateTimeOffset.UtcNow - started
            : TimeSpan.Zero;

        // Negative spans (a start later than now) are clamped to 0, and the cast drops fractions,
        // so 90.7 seconds books 90. The bucket key is the year and month of
        // DpsFiscalProtocol.UkrainianNow in "yyyy-MM" form.
        _store.AddOfflineDuration(
            registrar.Id,
            (long)Math.Max(0, elapsed.TotalSeconds),
            DpsFiscalProtocol.UkrainianNow().ToString("yyyy-MM", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(result.OfflineSessionId))
        {
            // A new session id comes with its seed and restarts the offline sequence at 1.
            _store.SaveRegistrarExchange(
                registrar.Id,
                offlineSessionId: result.OfflineSessionId,
                offlineSeed: result.OfflineSeed,
                nextOfflineSequence: 1);
        }

        // Drops the sync retry delay for this registrar, so the next sync is not held back.
        _nextSyncAttempt.TryRemove(registrar.Id, out _);
        _logger.LogInformation(
            rotating
                ? "DPS offline session rotated; register remains offline. FN={FiscalNumber} OfflineSeconds={Seconds}"
                : "DPS offline session finished; register is online again. FN={FiscalNumber} OfflineSeconds={Seconds}",
            registrar.FiscalNumber,
            (long)Math.Max(0, elapsed.TotalSeconds));
    }

    /// <summary>
    /// Offline numbering needs both the session id and the seed, because both feed the offline
    /// fiscal number.
    /// </summary>
    private static bool HasOfflineSessionData(FiscalRegistrarRecord registrar) =>
        !string.IsNullOrEmpty(registrar.OfflineSessionId) &&
        !string.IsNullOrEmpty(registrar.OfflineSeed);

    /// <summary>
    /// Switches the register to offline mode and records the first offline document. The caller
    /// must already hold the registrar lock.
    /// </summary>
    private async Task<FiscalRegistrarRecord> EnterOfflineWithinLockAsync(
        FiscalRegistrarRecord registrar,
        string reason,
        CancellationToken cancellationToken,
        string? chainStartedAtUtc = null)
    {
        // Cached DPS state is dropped so no cached local number is used after the switch.
        InvalidateCachedState(registrar.Id);
        // An unconfirmed online document from the current local number on blocks the switch with
        // 503, because its number may already be taken at DPS.
        if (_store.HasUncertainDocumentFrom(registrar.Id, registrar.NextLocalNumber))
        {
            throw new FiscalRequestException(
                503,
                "ДПС ще не підтвердила стан попереднього документа, тому офлайн-режим зараз почати не можна. "
                + "Повторіть спробу, коли зв'язок із ДПС відновиться.");
        }

        // The offline-begin document is stored before the offline flag is set; if storing fails,
        // the register does not become offline.
        await StoreOfflineDocumentAsync(registrar, "offline-begin", 102, null, null, cancellationToken);
        // The start time is saved in round-trip "O" form, which IsOfflineRenewalDue and
        // CompleteOfflineSession parse back with RoundtripKind.
        _store.SetManualOffline(
            registrar.Id,
            true,
            DateTimeOffset.UtcNow.ToString("O"),
            chainStartedAtUtc);
        _logger.LogWarning(
            "Register switched to DPS offline mode. FN={FiscalNumber} Reason={Reason}",
            registrar.FiscalNumber,
            reason);
        return Reload(registrar);
    }

    /// <summary>
    /// Moves the register offline because license admission demands it. If offline mode is not
    /// available, fails with 503 and asks for the license connection to be restored.
    /// </summary>
    private async Task<FiscalRegistrarRecord> EnterLicenseOfflineAsync(
        FiscalRegistrarRecord registrar,
        bool openShiftIfClosed,
        CancellationToken cancellationToken)
    {
        if (!CanEnterOffline(registrar, openShiftIfClosed))
        {
            throw new FiscalRequestException(
                503,
                "Brilelor не підтверджує ліцензію ПРРО понад 72 години (немає зв'язку з license-server.example), тому каса може працювати лише в офлайн-режимі, "
                + "а він зараз недоступний (немає даних офлайн-сесії ДПС, зміну не відкрито або ПРРО зареєстровано без офлайн-режиму). "
                + "Відновіть зв'язок із Brilelor.");
        }

        _logger.LogWarning(
            "Brilelor has not confirmed the perpetual license within the sync limit; switching to DPS offline mode. FN={FiscalNumber}",
            registrar.FiscalNumber);
        return await EnterOfflineWithinLockAsync(
            registrar,
            LicenseOfflineReason,
            cancellationToken);
    }

    /// <summary>
    /// Offline is possible only with offline session data and a shift known to be open, unless the
    /// caller will open the shift itself.
    /// </summary>
    private static bool CanEnterOffline(FiscalRegistrarRecord registrar, bool openShiftIfClosed)
    {
        if (!HasOfflineSessionData(registrar) ||
            !openShiftIfClosed && !LastKnownShiftOpen(registrar))
        {
            return false;
        }

        try
        {
            // A missing state, a missing OfflineSupported key and malformed JSON all count as
            // offline supported; only an explicit false from ReadBool forbids it.
            var state = registrar.StateJson is null ? null : JsonNode.Parse(registrar.StateJson);
            return state?["OfflineSupported"] is null || ReadBool(state, "OfflineSupported");
        }
        catch (System.Text.Json.JsonException)
        {
            return true;
        }
    }

    /// <summary>
    /// Entry point for operational fiscal documents. It takes the registrar lock, then validates,
    /// applies license admission and sends, and after sending updates the local shift state and
    /// asks for an offline sync.
    /// </summary>
    private async Task<string> SendOperationalDocumentAsync(
        string companyId,
        string fiscalNumber,
        string documentType,
        int docType,
        int? subType,
        FiscalReceiptInput input,
        CancellationToken cancellationToken,
        Func<FiscalRegistrarRecord, CancellationToken, Task>? validateBeforeSend = null,
        bool openShiftIfClosed = false)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        // The lock is released when the method returns, so every step below runs under it.
        await using var gate = await LockAsync(registrar.Id, cancellationToken);
        // The record is read again after acquiring the lock, since another holder may have changed
        // it while this call waited.
        registrar = Reload(registrar);
        EnsureShiftWithinDailyLimit(registrar, documentType);
        if (validateBeforeSend is not null)
        {
            // The caller's validator runs under the lock, before anything is sent.
            await validateBeforeSend(registrar, cancellationToken);
        }

        // Opening a shift skips license admission; for every other type, a forced-offline
        // admission switches a register that is still online.
        if (documentType != "open-shift")
        {
            var admission = await _licenseGate.AdmitFiscalizationAsync(registrar, cancellationToken);
            if (admission == BrilelorLicenseAdmission.ForceOffline && !registrar.ManualOffline)
            {
                registrar = await EnterLicenseOfflineAsync(
                    registrar,
                    openShiftIfClosed,
                    cancellationToken);
            }
        }

        // Cached state is allowed, and an unfinished DPS offline session is closed and the send
        // retried; DPS unavailability may move the register offline.
        var documentId = await SendDocumentCoreAsync(
            registrar,
            documentType,
            docType,
            subType,
            draft => DpsFiscalProtocol.BuildCheck(WithReceipt(draft, input)),
            canFallBackOffline: true,
            cancellationToken,
            openShiftIfClosed,
            closeUnfinishedDpsOfflineSession: true,
            allowCachedState: true);
        registrar = Reload(registrar);
        // After an open-shift the local state is marked open and the license gate gets the
        // refreshed record.
        if (documentType == "open-shift")
        {
            RememberKnownShiftState(registrar, isOpen: true);
            _licenseGate.BeginShift(Reload(registrar));
        }
        // Anything stored offline asks the background sync to try delivery.
        if (registrar.ManualOffline)
        {
            _offlineSync.Request();
        }

        return documentId;
    }

    /// <summary>
    /// Fiscalizes one document under the registrar lock and returns its fiscal number, online or
    /// offline. Online, the local number comes from the cached or fresh DPS state; a lost response
    /// is probed by local number, and an unresolved document is kept as uncertain. Where
    /// canFallBackOffline allows it, an unreachable DPS switches the register to offline mode and
    /// the document is stored as an offline one.
    /// </summary>
    private async Task<string> SendDocumentCoreAsync(
        FiscalRegistrarRecord registrar,
        string documentType,
        int docType,
        int? subType,
        Func<FiscalDocumentDraft, byte[]> build,
        bool canFallBackOffline,
        CancellationToken cancellationToken,
        bool openShiftIfClosed = false,
        bool closeUnfinishedDpsOfflineSession = false,
        bool allowCachedState = false)
    {
        // A register already offline stores the document locally and never contacts DPS.
        if (registrar.ManualOffline)
        {
            return await StoreOfflineDocumentAsync(registrar, documentType, docType, subType, build, cancellationToken);
        }

        DpsTransportException? unavailable = null;
        // A cached next local number skips the state query; without one, DPS state is fetched and
        // saved first.
        long? localNumber = allowCachedState ? TakeCachedState(registrar.Id).State?.NextLocalNumber : null;
        if (localNumber is null)
        {
            try
            {
                RememberState(registrar, await SignedCommandAsync(registrar, StateCommand(registrar), cancellationToken));
                registrar = Reload(registrar);
                localNumber = registrar.NextLocalNumber;
            }
            catch (DpsTransportException exception)
            {
                unavailable = exception;
            }
        }

        if (unavailable is null)
        {
            var draft = CreateDraft(registrar, docType, subType, localNumber!.Value, false);
            var xml = build(draft);
            var signed = await SignAsync(registrar, xml, false, cancellationToken);
            try
            {
                var ticket = await PostDocumentAsync(signed, cancellationToken);
                // After document N is accepted, N + 1 is stored as the next local number; local
                // number 41 leaves 42 for the next send.
                RememberTicket(registrar, ticket, localNumber.Value + 1);
                SaveCopy(registrar, documentType, xml, signed, draft, ticket.OrderTaxNum, "acknowledged", participatesInHash: true);
                if (allowCachedState)
                {
                    // The cache is refreshed with the advanced number so the next send can skip
                    // the state query.
                    StoreCachedState(registrar.Id, CachedStateGeneration(registrar.Id), localNumber.Value + 1, Stopwatch.GetTimestamp());
                }
                return ticket.OrderTaxNum;
            }
            catch (DpsRejectedException exception) when (closeUnfinishedDpsOfflineSession && IsUnfinishedDpsOfflineSession(exception))
            {
                await CloseUnfinishedDpsOfflineSessionAsync(registrar, exception, cancellationToken);
                return await SendDocumentCoreAsync(Reload(registrar), documentType, docType, subType, build, canFallBackOffline, cancellationToken, openShiftIfClosed);
            }
            catch (DpsTransportException exception)
            {
                unavailable = exception;
                // When the request was never sent, DPS cannot hold the document, so there is no
                // probe and the local number is not advanced.
                if (!exception.RequestNotSent)
                {
                    // The response was lost: DPS may hold the document under this local number.
                    RegisteredDocument? found = null;
                    try
                    {
                        // The probe has its own timeout but stays linked to the caller's token.
                        using var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        probe.CancelAfter(LostResponseProbeTimeout);
                        found = await FindRegisteredDocumentAsync(registrar, localNumber.Value, documentType == "zrep" ? "ZRep" : "Check", probe.Token);
                    }
                    catch (Exception probeFailure) when (probeFailure is DpsTransportException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogWarning("DPS did not answer the lost-response probe. FN={FiscalNumber} LocalNumber={LocalNumber} Reason={Reason}", registrar.FiscalNumber, localNumber, probeFailure.Message);
                    }

                    // DPS did register the document: the number advances and the ticket's fiscal
                    // number is returned, with no offline fallback.
                    if (found is { Registered: true, FiscalNumber: { } registeredNumber })
                    {
                        _store.SaveRegistrarExchange(registrar.Id, null, null, localNumber.Value + 1, null, null, null, null);
                        SaveCopy(registrar, documentType, xml, signed, draft, registeredNumber, "acknowledged", participatesInHash: true);
                        return registeredNumber;
                    }

                    // A null result (the probe failed) or a registered document without a number
                    // leaves the outcome unknown, so the copy is kept as uncertain and its number
                    // is consumed. An explicit "not registered" keeps the number free.
                    if (found?.Registered != false)
                    {
                        // Resolved later by ResolveUncertainDocumentsAsync; the next document takes the next number.
                        SaveCopy(registrar, documentType, xml, signed, draft, null, "uncertain", participatesInHash: true);
                        _store.SaveRegistrarExchange(registrar.Id, null, null, localNumber.Value + 1, null, null, null, null);
                        registrar = Reload(registrar);
                    }
                }
            }
        }

        // Every path that returns skipped this line, so unavailable is set here. Without fallback
        // permission or the means to go offline, the transport error is rethrown.
        if (!canFallBackOffline || !CanEnterOffline(registrar, openShiftIfClosed))
        {
            throw unavailable;
        }

        _logger.LogWarning(
            "DPS unavailable; switching to offline mode. FN={FiscalNumber} Type={DocumentType} Reason={Reason}",
            registrar.FiscalNumber,
            documentType,
            unavailable.Reason ?? unavailable.Message);
        registrar = await EnterOfflineWithinLockAsync(registrar, unavailable.Reason ?? unavailable.Message, cancellationToken);
        return await StoreOfflineDocumentAsync(registrar, documentType, docType, subType, build, cancellationToken);
    }

    /// <summary>
    /// Recognises the DPS refusal caused by an open offline session. The trimmed error code must be
    /// exactly "9" or start with "9 " ("91" does not match), and the message must contain the fixed
    /// phrase, ignoring case. A null code gives false.
    /// </summary>
    public static bool IsUnfinishedDpsOfflineSession(DpsRejectedException exception)
    {
        var code = exception.ErrorCode?.Trim();
        return code is not null &&
               (code == "9" || code.StartsWith("9 ", StringComparison.Ordinal)) &&
               exception.Message.Contains("триває офлайн сесія", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Closes an offline session that DPS still reports as unfinished by sending its offline "end" document.
    /// </summary>
    private async Task CloseUnfinishedDpsOfflineSessionAsync(
        FiscalRegistrarRecord registrar,
        DpsRejectedException rejection,
        CancellationToken cancellationToken)
    {
        // Pending offline documents must go first, so the original refusal is rethrown.
        if (_store.GetPendingDocuments(registrar.Id).Count > 0)
        {
            throw rejection;
        }

        // A null state is rethrown as the original refusal. Otherwise the state is saved, and the
        // reload takes the session id and seed DPS reports.
        var state = await SignedCommandAsync(registrar, StateCommand(registrar), cancellationToken)
                    ?? throw rejection;
        RememberState(registrar, state);
        registrar = Reload(registrar);
        if (string.IsNullOrEmpty(registrar.OfflineSessionId) || string.IsNullOrEmpty(registrar.OfflineSeed))
        {
            _logger.LogWarning(
                "DPS reports an unfinished offline session but returned no session data. FN={FiscalNumber}",
                registrar.FiscalNumber);
            throw rejection;
        }

        _logger.LogWarning(
            "DPS reports an unfinished offline session; sending its end. FN={FiscalNumber} OfflineSessionId={OfflineSessionId} NextLocalNum={NextLocalNum} OfflineNextLocalNum={OfflineNextLocalNum}",
            registrar.FiscalNumber,
            registrar.OfflineSessionId,
            ReadLong(state, "NextLocalNum"),
            ReadLong(state, "OfflineNextLocalNum"));

        // PrepareOfflineDocumentAsync skips EnsureOfflineAllowed for offline-end, so the end
        // document can be built while the register counts as online.
        var offlineEnd = await PrepareOfflineDocumentAsync(
            registrar,
            "offline-end",
            103,
            null,
            null,
            cancellationToken);
        DpsPackageResult result;
        try
        {
            // Posting happens under the delivery lock, which is released when the try block ends.
            await using var delivery = await DeliveryLockAsync(registrar.Id, cancellationToken);
            result = await PostPackageAsync(
                registrar,
                [offlineEnd.Signed],
                offlineEnd.OrderNumber,
                offlineEnd.FiscalNumber,
                cancellationToken);
        }
        catch
        {
            // Any failure returns the allocated numbers. Unlike
            // FinishOfflineSessionWithinLocksAsync, nothing is kept as unconfirmed.
            _store.RestoreOfflineNumbers(registrar.Id, offlineEnd.OrderNumber, offlineEnd.OfflineSequence);
            throw;
        }

        SaveCopy(
            registrar,
            "offline-end",
            offlineEnd.Xml,
            offlineEnd.Signed,
            offlineEnd.Draft,
            offlineEnd.FiscalNumber,
            "acknowledged");
        if (!string.IsNullOrWhiteSpace(result.OfflineSessionId))
        {
            _store.SaveRegistrarExchange(
                registrar.Id,
                offlineSessionId: result.OfflineSessionId,
                offlineSeed: result.OfflineSeed,
                nextOfflineSequence: 1);
        }
        // With the session closed, the offline flag is cleared so the retried send goes online.
        _store.SetManualOffline(registrar.Id, false);
        _logger.LogWarning(
            "Unfinished DPS offline session closed. FN={FiscalNumber} OfflineEnd={OfflineEnd}",
            registrar.FiscalNumber,
            offlineEnd.FiscalNumber);
    }

    /// <summary>
    /// Marks the shift open or closed in the saved DPS state JSON. An empty state, or one that is
    /// not a JSON object, starts from an empty object.
    /// </summary>
    private void RememberKnownShiftState(FiscalRegistrarRecord registrar, bool isOpen)
    {
        var state = string.IsNullOrWhiteSpace(registrar.StateJson)
            ? new JsonObject()
            : JsonNode.Parse(registrar.StateJson) as JsonObject ?? new JsonObject();

        // Opening after a shift that was not open drops the old shift's ShiftId and
        // OpenShiftFiscalNum so they do not carry over.
        if (isOpen && ReadLong(state, "ShiftState") != 1)
        {
            state.Remove("ShiftId");
            state.Remove("OpenShiftFiscalNum");
        }

        state["ShiftState"] = isOpen ? 1 : 0;
        if (isOpen)
        {
            // The opening time comes from the store's latest shift opening; with none, Opened
            // keeps its previous value.
            var opened = _store.GetLatestShiftOpeningTime(registrar.Id);
            if (opened is not null)
            {
                state["Opened"] = opened.Value.ToString("O", CultureInfo.InvariantCulture);
            }
        }
        _store.SaveRegistrarExchange(registrar.Id, stateJson: state.ToJsonString());
        // The cache is dropped because its state no longer matches the saved JSON.
        InvalidateCachedState(registrar.Id);
    }

    /// <summary>
    /// Prepares an offline document and saves it as pending until a package delivers it, then
    /// returns its offline fiscal number.
    /// </summary>
    private async Task<string> StoreOfflineDocumentAsync(
        FiscalRegistrarRecord registrar,
        string documentType,
        int docType,
        int? subType,
        Func<FiscalDocumentDraft, byte[]>? build,
        CancellationToken cancellationToken)
    {
        var prepared = await PrepareOfflineDocumentAsync(
            registrar,
            documentType,
            docType,
            subType,
            build,
            cancellationToken);

        try
        {
            // Offline-begin and offline-end are kept out of the hash chain. If saving fails, the
            // allocated numbers are returned.
            SaveCopy(
                registrar,
                documentType,
                prepared.Xml,
                prepared.Signed,
                prepared.Draft,
                prepared.FiscalNumber,
                "pending",
                participatesInHash: documentType != "offline-begin" &&
                                documentType != "offline-end");
        }
        catch
        {
            _store.RestoreOfflineNumbers(registrar.Id, prepared.OrderNumber, prepared.OfflineSequence);
            throw;
        }

        return prepared.FiscalNumber;
    }

    /// <summary>
    /// Allocates offline numbers and builds the offline fiscal number and signed XML for one
    /// document. Every failure after allocation returns the numbers.
    /// </summary>
    private async Task<PreparedOfflineDocument> PrepareOfflineDocumentAsync(
        FiscalRegistrarRecord registrar,
        string documentType,
        int docType,
        int? subType,
        Func<FiscalDocumentDraft, byte[]>? build,
        CancellationToken cancellationToken)
    {
        // Only offline-end skips EnsureOfflineAllowed, so the session can still be closed when new
        // offline documents are not allowed.
        if (documentType is not ("offline-end"))
        {
            EnsureOfflineAllowed(registrar);
        }

        if (string.IsNullOrEmpty(registrar.OfflineSessionId) || string.IsNullOrEmpty(registrar.OfflineSeed))
        {
            throw new FiscalRequestException(409, "ДПС не видав ідентифікатор або секрет офлайн-сесії.");
        }

        var (localNumber, offlineSequence) = _store.AllocateOfflineNumbers(registrar.Id);
        try
        {
            // Offline-begin and offline-end have no previous hash; every other document is chained
            // to the previous offline hash.
            var previousHash = documentType is "offline-begin" or "offline-end"
                ? null
                : _store.GetPreviousOfflineHash(registrar.Id);
            // One timestamp serves both drafts and the hash source, so the fiscalization time in
            // the XML matches the data behind the control number.
            var timestamp = DpsFiscalProtocol.UkrainianNow();
            var preliminary = CreateDraft(
                registrar,
                docType,
                subType,
                localNumber,
                true,
                previousHash: previousHash,
                fiscalizedAt: timestamp);
            // The first draft has no fiscal number yet. It is built only to read the check total
            // that goes into the hash source; with no builder the total is null.
            var totalSum = build is null ? (decimal?)null : DpsFiscalProtocol.ReadCheckTotal(build(preliminary));
            // Date and time go into the hash source as day, month and four-digit year with no
            // separators, then hours, minutes and seconds.
            var source = DpsFiscalProtocol.OfflineHashSource(
                registrar.OfflineSeed,
                timestamp.ToString("ddMMyyyy", CultureInfo.InvariantCulture),
                timestamp.ToString("HHmmss", CultureInfo.InvariantCulture),
                localNumber,
                registrar.FiscalNumber,
                registrar.CashDeskNumber,
                totalSum,
                previousHash);
            var control = DpsFiscalProtocol.OfflineControlNumber(source);
            // The fiscal number combines the session id, this document's sequence and the control
            // number, so a new session or the next sequence gives a different number.
            var fiscalNumber = DpsFiscalProtocol.OfflineFiscalNumber(
                registrar.OfflineSessionId,
                offlineSequence,
                control);
            // The final draft repeats the first with the fiscal number added. Without a builder,
            // BuildCheck renders it.
            var draft = CreateDraft(
                registrar,
                docType,
                subType,
                localNumber,
                true,
                fiscalNumber,
                previousHash: previousHash,
                fiscalizedAt: timestamp);
            var xml = build is null ? DpsFiscalProtocol.BuildCheck(draft) : build(draft);
            var signed = await SignAsync(registrar, xml, false, cancellationToken);
            return new PreparedOfflineDocument(xml, signed, draft, fiscalNumber, localNumber, offlineSequence);
        }
        catch
        {
            _store.RestoreOfflineNumbers(registrar.Id, localNumber, offlineSequence);
            throw;
        }
    }

    /// <summary>
    /// Delivers pending offline documents to DPS in packages, in store order, until none remain.
    /// </summary>
    private async Task SendPendingPackagesAsync(
        FiscalRegistrarRecord registrar,
        CancellationToken cancellationToken)
    {
        // Undelivered documents will change DPS state, so any cached state is dropped first.
        if (_store.HasUndeliveredDocuments(registrar.Id))
        {
            InvalidateCachedState(registrar.Id);
        }
        await ResolveUncertainDocumentsAsync(registrar, cancellationToken);
        registrar = Reload(registrar);
        // While offline, delivery waits until ReconcileOfflineSessionAsync returns true; false
        // ends this call with nothing sent.
        if (registrar.ManualOffline && !await ReconcileOfflineSessionAsync(registrar, cancellationToken))
        {
            return;
        }
        // A Z-report that still needs repair blocks all delivery, since the documents after it
        // depend on its hash.
        if (FindOfflineZReportRepair(registrar) is not null)
        {
            throw new InvalidOperationException("Офлайн-Z-звіт без підсумків продажів очікує виправлення перед відправленням до ДПС.");
        }

        var documents = _store.GetPendingDocuments(registrar.Id);
        while (documents.Count > 0)
        {
            var chunk = new List<PendingFiscalDocument>();
            var bytes = 0;
            // Documents are packed greedily from the start and packing stops at the first one that
            // does not fit, so order is kept. Each costs its payload length plus 4 bytes. With a
            // hypothetical 1000-byte limit and payloads of 500, 490 and 10, the first two use 998
            // and the third would reach 1012, so it waits for the next package.
            foreach (var document in documents)
            {
                if (chunk.Count == DpsFiscalProtocol.MaxPackageDocuments ||
                    bytes + document.SignedPayload.Length + 4 > DpsFiscalProtocol.MaxPackageBytes)
                {
                    break;
                }

                chunk.Add(document);
                bytes += document.SignedPayload.Length + 4;
            }

            // An empty chunk means even the first document exceeds the limit alone, and looping
            // would never end.
            if (chunk.Count == 0)
            {
                throw new FiscalRequestException(409, "Офлайн-документ не вміщується в пакет ДПС.");
            }

            // This takes the highest local number in the chunk, and that value is passed as the
            // package order number.
            var lastLocalNumber = chunk.Max(item => item.LocalNumber);
            var description = string.Join(",", chunk.Select(item => item.OfflineFiscalNumber ?? item.DocumentType));
            var result = await PostPackageAsync(
                registrar,
                chunk.Select(item => item.SignedPayload).ToArray(),
                lastLocalNumber,
                description,
                cancellationToken);
            AcknowledgePackage(registrar, chunk, result);
            // Pending documents are read again after each package. A failed post throws out of the
            // loop, leaving the rest pending.
            documents = _store.GetPendingDocuments(registrar.Id);
        }
    }

    /// <summary>
    /// Marks a delivered package acknowledged and applies the session changes it brings.
    /// </summary>
    private void AcknowledgePackage(
        FiscalRegistrarRecord registrar,
        IReadOnlyList<PendingFiscalDocument> documents,
        DpsPackageResult result)
    {
        _store.MarkDocumentsAcknowledged(
            documents.Select(item => item.Id).ToArray(),
            DateTimeOffset.UtcNow.ToString("O"));
        // A package holding offline-end finishes the session.
        if (documents.Any(item => item.DocumentType == "offline-end"))
        {
            CompleteOfflineSession(registrar, result);
        }
        else if (!string.IsNullOrWhiteSpace(result.OfflineSessionId) &&
                 _store.GetRegistrarById(registrar.Id) is { ManualOffline: false })
        {
            _store.SaveRegistrarExchange(
                registrar.Id,
                offlineSessionId: result.OfflineSessionId,
                offlineSeed: result.OfflineSeed,
                nextOfflineSequence: 1);
        }
    }

    /// <summary>
    /// Finds offline Z-reports in the pending chain whose payload must change before sending:
    /// missing turnover is rebuilt and a non-zero cash section is zeroed, with its sum kept as an
    /// adjustment.
    /// </summary>
    private OfflineZReportRepair? FindOfflineZReportRepair(FiscalRegistrarRecord registrar)
    {
        var chain = _store.GetPendingOfflineChain(registrar.Id);
        var index = -1;
        Dictionary<string, byte[]> payloads = new();
        Dictionary<string, decimal> cashAdjustments = new();
        for (var chainIndex = 0; chainIndex < chain.Count; chainIndex++)
        {
            var document = chain[chainIndex];
            // Only Z-reports that take part in the hash chain and carry a local number are
            // checked.
            if (document.DocumentType != "zrep" || !document.ParticipatesInHash)
            {
                continue;
            }

            if (document.LocalNumber is not { } zLocalNumber)
            {
                continue;
            }

            var payload = document.Payload;
            // Turnover is added only when it is missing and the receipts give totals.
            if (!DpsFiscalProtocol.HasZReportTurnover(payload) &&
                RebuildOfflineZReportTurnover(registrar, document, zLocalNumber) is { } totals)
            {
                payload = DpsFiscalProtocol.WithZReportTurnover(payload, totals);
            }

            if (DpsFiscalProtocol.ReadZReportCash(payload) is { } cash &&
                (cash.Sum != 0 || cash.OrdersCount != 0))
            {
                cashAdjustments[document.Id] = cash.Sum;
                payload = DpsFiscalProtocol.WithZReportCash(payload, new ZCashTotals(0, 0));
            }
            // On byte arrays != compares references, not contents.
            if (payload != document.Payload)
            {
                payloads[document.Id] = payload;
                // The repair starts at the first changed Z-report, since every later hash depends
                // on it. For a chain of check, check, Z-report, check with the Z-report changed,
                // the index is 2, the repair holds the last two documents, and the flag is true
                // because earlier checks are hashed.
                if (index < 0)
                {
                    index = chainIndex;
                }
            }
        }

        return index < 0 ? null : new OfflineZReportRepair(
            chain.Skip(index).ToArray(),
            payloads,
            cashAdjustments,
            chain.Take(index).Any(document => document.ParticipatesInHash));
    }

    /// <summary>
    /// Rebuilds a Z-report's sales and return totals from the shift receipts with local numbers
    /// below the report's own.
    /// </summary>
    private ZReportTotals? RebuildOfflineZReportTurnover(
        FiscalRegistrarRecord registrar,
        OfflineChainDocument document,
        long zLocalNumber)
    {
        var receipts = _store.GetShiftReceiptsBeforeLocalNumber(registrar.Id, zLocalNumber);
        if (receipts.Count == 0)
        {
            return null;
        }

        ZReportTotals totals;
        try
        {
            // Receipts that cannot be aggregated are logged and give null instead of throwing.
            totals = DpsFiscalProtocol.AggregateLocalZTotals(receipts);
        }
        catch (InvalidDataException exception)
        {
            _logger.LogError(
                exception,
                "Offline Z-report without sales totals cannot be rebuilt. FN={FiscalNumber} ZReport={ZReport}",
                registrar.FiscalNumber,
                document.OfflineFiscalNumber);
            return null;
        }

        // Totals with neither sales nor returns count as nothing to rebuild.
        return totals.Sales is not null || totals.Returns is not null ? totals : null;
    }
}
