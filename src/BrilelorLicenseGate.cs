using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Licence admission for fiscal operations: the stored ticket is verified and evaluated by
/// BrilelorLicensePolicy; remote checks go through BrilelorApiClient.
/// </summary>
public sealed class BrilelorLicenseGate
{
    /// <summary>
    /// Operations a shift may fiscalize while the licence check cannot be completed.
    /// </summary>
    public const int GraceOperationsPerShift = 3;
    internal static readonly TimeSpan BackgroundSyncInterval = TimeSpan.FromMinutes(1);

    private readonly LocalDataStore _store;
    private readonly BrilelorApiClient _client;
    private readonly BrilelorLicenseTicketVerifier _verifier;
    private readonly BrilelorLicenseAccountStore _accounts;
    private readonly ILogger<BrilelorLicenseGate> _logger;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, Task> _backgroundSyncs = new(StringComparer.Ordinal);

    public BrilelorLicenseGate(
        LocalDataStore store,
        BrilelorApiClient client,
        BrilelorLicenseTicketVerifier verifier,
        BrilelorLicenseAccountStore accounts,
        ILogger<BrilelorLicenseGate> logger,
        TimeProvider? timeProvider = null)
    {
        _store = store;
        _client = client;
        _verifier = verifier;
        _accounts = accounts;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    public bool BypassesLicenseChecks => false;

    public BrilelorLicenseDecision Evaluate(FiscalRegistrarRecord registrar)
    {
        var state = _store.GetLicenseTicketState(registrar.Id);
        var ticket = Verify(state.Ticket, registrar);
        return ticket is null
            ? BrilelorLicenseDecision.NoTicket
            : BrilelorLicensePolicy.Evaluate(ticket, state.ReceivedAt ?? ticket.IssuedAt, _time.GetUtcNow(), state.LastDocumentAt);
    }

    /// <summary>
    /// Asks the licence server, stores a verified ticket and settles the shift's licence session.
    /// An allowing answer without a verified ticket is not accepted.
    /// </summary>
    public async Task<BrilelorLicenseResponse> CheckLicenseAsync(FiscalRegistrarRecord registrar, CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        _store.RecordLicenseCheckAttempt(registrar.Id, now);
        var email = _accounts.GetCompanyEmail(registrar.CompanyId);
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new InvalidDataException("Для компанії не вказано e-mail облікового запису Brilelor.");
        }

        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var response = await _client.CheckLicenseAsync(
            new BrilelorLicenseRequest(
                email,
                registrar.OrganizationName ?? registrar.LegalName,
                registrar.FiscalNumber,
                nonce,
                BrilelorLicenseTicketVerifier.TicketVersion,
                BrilelorBuildInfo.Version),
            cancellationToken);

        BrilelorLicenseTicket? ticket = null;
        if (response.LicenseTicket is not null)
        {
            ticket = Verify(response.LicenseTicket, registrar);
            if (ticket is null || ticket.Nonce != nonce)
            {
                throw new InvalidDataException("Brilelor license ticket failed verification.");
            }

            _store.SaveLicenseCheckResult(registrar.Id, new BrilelorLicenseCheckRecord(
                ticket.Raw,
                now,
                ticket.ValidUntil,
                ticket.Unlimited,
                ticket.LicenseType,
                ticket.Allowed,
                ticket.Status,
                response.PaymentLink));
        }
        else if (response.Allowed)
        {
            throw new InvalidDataException("Brilelor license response allows work without a license ticket.");
        }

        var allowed = ticket?.Allowed == true && response.Allowed;
        if (_store.GetRegistrarById(registrar.Id)?.LicenseSessionId is { } sessionId)
        {
            _store.CompleteLicenseCheck(registrar.Id, sessionId, allowed, response.Status, response.PaymentLink, offlineAllowed: true);
        }

        _logger.LogInformation(
            "Brilelor license checked. FN={FiscalNumber} Allowed={Allowed} Status={Status}",
            registrar.FiscalNumber,
            allowed,
            response.Status);
        return response;
    }

    public static bool IsBrilelorCheckFailure(Exception exception) =>
        exception is BrilelorApiException
            or HttpRequestException
            or TaskCanceledException
            or InvalidDataException
            or JsonException;

    /// <summary>
    /// Starts one background check per register; returns null when one is already running or the
    /// last attempt was less than BackgroundSyncInterval ago.
    /// </summary>
    public Task? TriggerBackgroundSync(FiscalRegistrarRecord registrar)
    {
        var lastAttempt = _store.GetLicenseTicketState(registrar.Id).LastAttemptAt;
        if (lastAttempt is not null && _time.GetUtcNow() - lastAttempt.Value < BackgroundSyncInterval)
        {
            return null;
        }

        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_backgroundSyncs.TryAdd(registrar.Id, started.Task))
        {
            return null;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await CheckLicenseAsync(registrar, CancellationToken.None);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Background Brilelor license sync failed. FN={FiscalNumber}", registrar.FiscalNumber);
            }
            finally
            {
                _backgroundSyncs.TryRemove(registrar.Id, out _);
                started.SetResult();
            }
        });
        return started.Task;
    }

    /// <summary>
    /// Admission for one fiscal document. Denied and unresolved checks beyond the shift's grace
    /// operations throw FiscalRequestException.
    /// </summary>
    public async Task<BrilelorLicenseAdmission> AdmitFiscalizationAsync(FiscalRegistrarRecord registrar, CancellationToken cancellationToken)
    {
        var decision = Evaluate(registrar);
        switch (decision.Kind)
        {
            case BrilelorLicenseDecisionKind.Allowed:
                if (decision.SyncDue)
                {
                    _ = TriggerBackgroundSync(registrar);
                }
                return BrilelorLicenseAdmission.Confirmed;
            case BrilelorLicenseDecisionKind.ForceOffline:
                _ = TriggerBackgroundSync(registrar);
                return BrilelorLicenseAdmission.ForceOffline;
            case BrilelorLicenseDecisionKind.Denied:
                throw Refused(registrar.LicenseStatus, registrar.LicensePaymentUrl);
        }

        BrilelorLicenseResponse response;
        try
        {
            response = await CheckLicenseAsync(registrar, cancellationToken);
        }
        catch (Exception exception) when (IsBrilelorCheckFailure(exception) && !cancellationToken.IsCancellationRequested)
        {
            if (registrar.LicenseSessionId is { } sessionId &&
                _store.TryConsumeLicenseGraceOperation(registrar.Id, sessionId, GraceOperationsPerShift))
            {
                _logger.LogWarning(
                    "Brilelor license check unavailable; fiscalizing as a grace operation. FN={FiscalNumber} Reason={Reason}",
                    registrar.FiscalNumber,
                    exception.Message);
                return BrilelorLicenseAdmission.Grace;
            }

            _logger.LogWarning(
                "Brilelor license check unavailable and no grace operation left. FN={FiscalNumber} Reason={Reason}",
                registrar.FiscalNumber,
                exception.Message);
            throw new FiscalRequestException(
                503,
                "Немає зв'язку з Brilelor для перевірки ліцензії ПРРО (license-server.example), а операції без перевірки в цій зміні вичерпано. Відновіть зв'язок із Brilelor і повторіть спробу.");
        }

        if (!response.Allowed)
        {
            throw Refused(response.Status, response.PaymentLink);
        }

        return Evaluate(registrar).Kind switch
        {
            BrilelorLicenseDecisionKind.Allowed => BrilelorLicenseAdmission.Confirmed,
            BrilelorLicenseDecisionKind.ForceOffline => BrilelorLicenseAdmission.ForceOffline,
            _ => throw Refused(response.Status, response.PaymentLink),
        };
    }

    /// <summary>
    /// The same admission for an online register, where only a confirmed or grace admission may
    /// proceed.
    /// </summary>
    public async Task CheckBeforeFiscalizationAsync(FiscalRegistrarRecord registrar, CancellationToken cancellationToken)
    {
        if (await AdmitFiscalizationAsync(registrar, cancellationToken) == BrilelorLicenseAdmission.ForceOffline)
        {
            throw new FiscalRequestException(
                503,
                "Brilelor не підтверджує ліцензію ПРРО (немає зв'язку з license-server.example), тому каса може працювати лише в офлайн-режимі. Відновіть зв'язок із Brilelor.");
        }
    }

    public void BeginShift(FiscalRegistrarRecord registrar) =>
        _store.BeginLicenseSession(registrar.Id, Guid.NewGuid().ToString("N"));

    public void EndShift(FiscalRegistrarRecord registrar) =>
        _store.EndLicenseSession(registrar.Id);

    private BrilelorLicenseTicket? Verify(string? raw, FiscalRegistrarRecord registrar)
    {
        var ticket = string.IsNullOrEmpty(raw) ? null : _verifier.Verify(raw);
        // A ticket issued for another register does not count.
        return ticket is not null && string.Equals(ticket.FiscalNumber, registrar.FiscalNumber, StringComparison.Ordinal)
            ? ticket
            : null;
    }

    private static FiscalRequestException Refused(string? status, string? paymentUrl) =>
        new(403, "Ліцензія Brilelor не дозволяє фіскалізацію на цьому ПРРО"
            + (string.IsNullOrWhiteSpace(status) ? "." : $" (статус: {status}).")
            + (string.IsNullOrWhiteSpace(paymentUrl) ? string.Empty : $" Оплатити ліцензію: {paymentUrl}"));
}
