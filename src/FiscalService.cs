/*
 * Manages the fiscal registrars of a company against the tax server: it builds JSON commands with
 * a fresh UID, signs some of them, posts them through the fiscal client, and copies the returned
 * tax objects and registrars into the local store. The owner of each operation comes from the
 * cashier or account context through OwnerId. Importing a key container first finds, claims or
 * creates the company and saves the container, then sends a signed Objects command and upserts
 * every registrar in the reply. Certificate checks sign with the supplied container instead of a
 * stored one. The concurrent dictionaries hold locks, timestamps and cached state that all calls
 * on one instance share.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class FiscalService
{
    private readonly LocalDataStore _store;
    private readonly EncryptedCertificateStore _certificates;
    private readonly UapkiCertificateInspector _inspector;
    private readonly IFiscalSigner _signer;
    private readonly DpsFiscalClient _client;
    private readonly TaxServerOptions _options;
    private readonly CashierExecutionContext _cashierContext;
    private readonly LocalAccountExecutionContext _accountContext;
    private readonly BrilelorLicenseAccountStore _licenseAccounts;
    private readonly Microsoft.Extensions.Hosting.IHostEnvironment _environment;
    private readonly BrilelorLicenseGate _licenseGate;
    private readonly OfflineSyncSignal _offlineSync;
    private readonly Microsoft.Extensions.Logging.ILogger<FiscalService> _logger;
    /// <summary>
    /// The concurrent dictionaries below are instance fields, so every request handled by this
    /// service reads and writes the same entries; string keys let separate registrars or companies
    /// each keep their own entry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _locks = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _deliveryLocks = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _nextSyncAttempt = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _nextLicenseCheck = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PreparedOfflineDocument> _unconfirmedOfflineEnd = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, RegistrarStateCache> _stateCache = new();
    /// <summary>
    /// Internal and settable, so code in the same assembly can replace the 60-second default.
    /// </summary>
    internal TimeSpan CachedStateLifetime { get; set; } = TimeSpan.FromSeconds(60);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _knedpUnreachableAt = new();
    /// <summary>
    /// Defaults to two minutes and, like the other internal timings here, can be changed from
    /// inside the assembly.
    /// </summary>
    internal TimeSpan KnedpOutageLifetime { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Counts every attempt, including the first: with 3, RefreshRegistrarsAfterImportAsync calls
    /// the refresh at most three times and waits ImportRegistrarRefreshRetryDelay at most twice.
    /// </summary>
    public const int ImportRegistrarRefreshAttempts = 3;
    internal TimeSpan ImportRegistrarRefreshRetryDelay { get; set; } = TimeSpan.FromSeconds(3);
    public const string LicenseOfflineReason = "brilelor license sync overdue";

    /// <summary>
    /// The constructor only stores its dependencies and runs no checks or network calls, so a
    /// missing dependency shows up only when a method first uses it.
    /// </summary>
    public FiscalService(
        LocalDataStore store,
        EncryptedCertificateStore certificates,
        UapkiCertificateInspector inspector,
        IFiscalSigner signer,
        DpsFiscalClient client,
        TaxServerOptions options,
        CashierExecutionContext cashierContext,
        LocalAccountExecutionContext accountContext,
        BrilelorLicenseAccountStore licenseAccounts,
        Microsoft.Extensions.Hosting.IHostEnvironment environment,
        BrilelorLicenseGate licenseGate,
        OfflineSyncSignal offlineSync,
        Microsoft.Extensions.Logging.ILogger<FiscalService> logger)
    {
        _store = store;
        _certificates = certificates;
        _inspector = inspector;
        _signer = signer;
        _client = client;
        _options = options;
        _cashierContext = cashierContext;
        _accountContext = accountContext;
        _licenseAccounts = licenseAccounts;
        _environment = environment;
        _licenseGate = licenseGate;
        _offlineSync = offlineSync;
        _logger = logger;
    }

    /// <summary>
    /// Resolved again on every read, in this order: the cashier's owner identity, then the
    /// account's user id, then a fixed development id. Outside development, reading it with neither
    /// session present throws. For example, a cashier session whose OwnerIdentityId is null falls
    /// through to the account's UserId.
    /// </summary>
    public string OwnerId => _cashierContext.Current?.OwnerIdentityId
        ?? _accountContext.Current?.UserId
        ?? (_environment.IsDevelopment()
            ? "local-owner"
            : throw new InvalidOperationException("Fiscal operations require an authenticated account or cashier session."));

    /// <summary>
    /// Posts an unsigned JSON ServerState command and returns the raw exchange without parsing or
    /// checking it.
    /// </summary>
    public async Task<DpsExchange> GetServerStateAsync(CancellationToken cancellationToken)
    {
        var request = new JsonObject
        {
            ["Command"] = "ServerState",
            ["UID"] = NewUid()
        };
        return await _client.PostAsync("cmd", Encoding.UTF8.GetBytes(SerializeCommand(request)), "application/json", cancellationToken);
    }

    /// <summary>
    /// The steps run in order: the company lookup can fail with 404, then the active fiscal numbers
    /// are read, then the new key signs an Objects request, then the tax-id check can fail with
    /// 409. Only then is anything compared. For example, with active numbers {A, B} and a reply
    /// where A is open and B is closed, the result holds count 2 and missing [B].
    /// </summary>
    public async Task<CertificateReplacementValidation> ValidateCertificateReplacementAsync(string ownerIdentityId, string companyId, string certificateId, UapkiCompanyIdentity identity, byte[] container, string password, CancellationToken cancellationToken)
    {
        var company = GetCompanyOrThrow(ownerIdentityId, companyId);
        var activeFiscalNumbers = _store.GetActiveFiscalNumbersForCertificate(companyId, certificateId);

        var response = await RequestObjectsWithKeyAsync(identity, container, password, "ДПС не повернула перелік об’єктів для перевірки нового КЕП.", cancellationToken);

        EnsureCertificateMatchesCompany(company, identity, response);

        var missing = FindMissingFiscalNumbers(activeFiscalNumbers, response);
        return new CertificateReplacementValidation(activeFiscalNumbers.Count, missing);
    }

    /// <summary>
    /// Unlike replacement validation, this call compares no fiscal numbers. It only requires a
    /// TaxObjects array and a matching tax id.
    /// </summary>
    public async Task ValidateAdditionalCertificateAsync(string ownerIdentityId, string companyId, UapkiCompanyIdentity identity, byte[] container, string password, CancellationToken cancellationToken)
    {
        var company = GetCompanyOrThrow(ownerIdentityId, companyId);
        var response = await RequestObjectsWithKeyAsync(identity, container, password, "ДПС не повернула перелік об’єктів для перевірки додаткового КЕП.", cancellationToken);

        if (GetPropertyIgnoreCase(response, "TaxObjects") is not System.Text.Json.Nodes.JsonArray)
        {
            throw new System.IO.InvalidDataException("Відповідь ДПС не містить переліку TaxObjects.");
        }

        EnsureCertificateMatchesCompany(company, identity, response);
    }

    /// <summary>
    /// Ids are compared with ==, which is ordinal, and only companies of the given owner are
    /// searched, so another owner's company also ends in 404.
    /// </summary>
    private CompanyRecord GetCompanyOrThrow(string ownerIdentityId, string companyId)
    {
        return _store.GetCompanies(ownerIdentityId).FirstOrDefault(item => item.Id == companyId)
            ?? throw new FiscalRequestException(404, "Компанію не знайдено.");
    }

    /// <summary>
    /// Any one of three checks is enough, tried in order: the certificate's own tax id equals the
    /// company's, or a non-empty organization tax id equals it, or the reply lists a tax object
    /// with that Tin. All comparisons are ordinal and case-sensitive.
    /// </summary>
    private static void EnsureCertificateMatchesCompany(CompanyRecord company, UapkiCompanyIdentity identity, System.Text.Json.Nodes.JsonNode dpsObjectsResponse)
    {
        var companyTaxMatches = string.Equals(company.TaxId, identity.TaxId, StringComparison.Ordinal)
            || (!string.IsNullOrEmpty(identity.OrganizationTaxId) && string.Equals(company.TaxId, identity.OrganizationTaxId, StringComparison.Ordinal))
            || ResponseContainsCompanyTaxId(dpsObjectsResponse, company.TaxId);

        if (!companyTaxMatches)
        {
            throw new FiscalRequestException(409, "Податковий номер нового сертифіката не збігається з податковим номером компанії, і ДПС не підтвердила доступ цього КЕП до об’єктів компанії.");
        }
    }

    /// <summary>
    /// A missing TaxObjects property counts as an empty list and gives false, but a TaxObjects
    /// value that is not an array makes AsArray throw. Only the reply's Tin is trimmed, so " 12345
    /// " matches a company TaxId of "12345", while a padded company TaxId never matches.
    /// </summary>
    internal static bool ResponseContainsCompanyTaxId(System.Text.Json.Nodes.JsonNode response, string companyTaxId)
    {
        var taxObjects = GetPropertyIgnoreCase(response, "TaxObjects")?.AsArray() ?? [];
        foreach (var taxObject in taxObjects)
        {
            var objectTaxId = ReadStringIgnoreCase(taxObject, "Tin");
            if (!string.IsNullOrWhiteSpace(objectTaxId) && string.Equals(objectTaxId.Trim(), companyTaxId, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Signs with the container and password passed in, not with a stored certificate, and posts
    /// the signed bytes as octet-stream. A no-content reply throws the caller's message. A body
    /// that parses to null, or a command the server rejects, also throws. The finally block zeroes
    /// the signed buffer on both success and failure.
    /// </summary>
    private async Task<System.Text.Json.Nodes.JsonNode> RequestObjectsWithKeyAsync(UapkiCompanyIdentity identity, byte[] container, string password, string noContentMessage, CancellationToken cancellationToken)
    {
        var payload = Encoding.UTF8.GetBytes(SerializeCommand(new JsonObject
        {
            ["Command"] = "Objects",
            ["UID"] = NewUid()
        }));
        var key = new EncryptedCertificateStore.StoredKeyContainer(container, password, identity.Certificate, identity.KeyId);
        byte[]? signed = null;
        try
        {
            signed = _signer.SignAttached(payload, key, true);
            var response = await _client.PostAsync("cmd", signed, "application/octet-stream", cancellationToken);
            if (response.IsNoContent)
            {
                throw new System.IO.InvalidDataException(noContentMessage);
            }

            var result = System.Text.Json.Nodes.JsonNode.Parse(DpsFiscalClient.Decode(Unwrap(response.Body)))
                ?? throw new System.IO.InvalidDataException("ДПС повернула порожню відповідь на запит Objects.");
            ThrowIfCommandRejected(result);
            return result;
        }
        finally
        {
            if (signed is not null)
            {
                CryptographicOperations.ZeroMemory(signed);
            }
        }
    }

    /// <summary>
    /// Number comparisons are ordinal. A registrar counts as available when its NumFiscal is not
    /// blank and it is not closed, in any tax object; a number open in one object and closed in
    /// another is therefore available. For example, required ["1", "1", "2"] against an open 1 and
    /// a closed 2 returns ["2"].
    /// </summary>
    public static IReadOnlyList<string> FindMissingFiscalNumbers(IEnumerable<string> requiredFiscalNumbers, System.Text.Json.Nodes.JsonNode response)
    {
        var taxObjects = GetPropertyIgnoreCase(response, "TaxObjects")?.AsArray()
            ?? throw new System.IO.InvalidDataException("Відповідь ДПС не містить переліку TaxObjects.");

        var available = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var taxObject in taxObjects)
        {
            var registrars = GetPropertyIgnoreCase(taxObject, "TransactionsRegistrars")?.AsArray() ?? [];
            foreach (var registrar in registrars)
            {
                var number = ReadStringIgnoreCase(registrar, "NumFiscal");
                if (!string.IsNullOrWhiteSpace(number) && !ReadBoolIgnoreCase(registrar, "Closed"))
                {
                    available.Add(number);
                }
            }
        }

        return requiredFiscalNumbers.Distinct(StringComparer.Ordinal).Where(number => !available.Contains(number)).ToArray();
    }

    public async Task<System.Text.Json.Nodes.JsonNode?> ImportObjectsAsync(byte[] container, string password, CancellationToken cancellationToken, byte[]? certificate = null)
    {
        // The container is inspected before anything is stored, so an inspection failure leaves
        // the store and the certificate files unchanged.
        var identity = await _inspector.InspectKeyContainerAsync(container, password, certificate, cancellationToken);
        var ownerIdentityId = OwnerId;
        var companies = _store.GetCompanies(ownerIdentityId);
        // Matches on the tax id from the inspected certificate. When a company already exists,
        // nothing is saved and the company's stored certificate signs the command below.
        var company = companies.FirstOrDefault(item => item.TaxId == identity.TaxId);
        if (company is null)
        {
            // A cashier session without an account session may use existing companies but may not
            // create or claim one.
            if (_cashierContext.Current is not null && _accountContext.Current is null)
            {
                throw new FiscalRequestException(403, "Касирський сеанс не може створювати або заявляти компанії кабінету.");
            }
            var accountEmail = _accountContext.Current?.Email
                ?? (_environment.IsDevelopment() ? "development@localhost" : throw new InvalidOperationException("The verified account email is unavailable."));

            // Saved before the store call because both store paths record this file path. The
            // createdCertificate flag marks the file as still needing cleanup until the store has
            // taken or rejected it.
            var createdCertificatePath = _certificates.Save(container, password, identity.Certificate, identity.KeyId);
            var createdCertificate = true;
            try
            {
                var claimed = _store.ClaimLegacyCompanyWithCertificate(
                    ownerIdentityId,
                    identity.TaxId,
                    identity.CertificateSerialNumber,
                    createdCertificatePath,
                    identity.CertificateExpiresAt,
                    identity.IssuerCommonName,
                    identity.HolderName);

                if (claimed is not null)
                {
                    company = claimed.Company;
                    createdCertificate = false;
                    // Claiming can succeed without attaching the new certificate; the saved file
                    // is then deleted, and the flag is already false so the catch block does not
                    // delete it a second time.
                    if (!claimed.CertificateAdded)
                    {
                        _certificates.Delete(createdCertificatePath);
                    }
                    // Claimed companies pass initialOnly: true and newly added companies pass
                    // false; this is the only difference in how the account email is applied.
                    _licenseAccounts.EnsureCompanyEmail(company.Id, accountEmail, initialOnly: true);
                }
                else
                {
                    company = _store.AddCompanyWithCertificate(
                        ownerIdentityId,
                        identity.TaxId,
                        identity.LegalName,
                        identity.CertificateSerialNumber,
                        createdCertificatePath,
                        identity.CertificateExpiresAt,
                        identity.IssuerCommonName,
                        identity.HolderName);
                    createdCertificate = false;
                    _licenseAccounts.EnsureCompanyEmail(company.Id, accountEmail, initialOnly: false);
                }
            }
            catch
            {
                // Only a failure before the store took over the file deletes it; the original
                // exception is then rethrown unchanged.
                if (createdCertificate)
                {
                    _certificates.Delete(createdCertificatePath);
                }
                throw;
            }
        }

        // A null result returns null before any registrar or company name is touched.
        var result = await SignedCommandAsync(company.Id, new JsonObject
        {
            ["Command"] = "Objects",
            ["UID"] = NewUid()
        }, cancellationToken);

        if (result is null)
        {
            return null;
        }

        // Here a missing TaxObjects list is treated as empty and nothing is upserted, whereas
        // RefreshRegistrarsAsync throws in that case.
        var taxObjects = GetPropertyIgnoreCase(result, "TaxObjects")?.AsArray() ?? [];
        foreach (var taxObject in taxObjects)
        {
            // An OrgName that is blank after trimming becomes null, and the registrar falls back
            // to the certificate's legal name. A non-blank OrgName renames the company each time,
            // so when there are several tax objects the last non-blank one wins.
            var orgName = ReadStringIgnoreCase(taxObject, "OrgName")?.Trim();
            if (string.IsNullOrWhiteSpace(orgName))
            {
                orgName = null;
            }
            else
            {
                _store.UpdateCompanyLegalName(ownerIdentityId, company.Id, orgName);
            }
            var registrars = GetPropertyIgnoreCase(taxObject, "TransactionsRegistrars")?.AsArray() ?? [];
            foreach (var registrar in registrars)
            {
                var number = ReadStringIgnoreCase(registrar, "NumFiscal");
                if (string.IsNullOrWhiteSpace(number))
                {
                    continue;
                }

                var closed = ReadBoolIgnoreCase(registrar, "Closed");
                // Name fallbacks: the point name takes the object name, then the registrar name,
                // then a fixed label. The cash desk number uses NumLocal only when it is positive,
                // so 0, a negative value or a missing value becomes 1. A closed registrar is
                // stored inactive.
                _store.UpsertRegistrar(new FiscalRegistrarUpsert(
                    CompanyId: company.Id,
                    FiscalNumber: number,
                    PointName: ReadStringIgnoreCase(taxObject, "Name") ?? ReadStringIgnoreCase(registrar, "Name") ?? "ПРРО",
                    PointAddress: ReadStringIgnoreCase(taxObject, "Address") ?? string.Empty,
                    RegistrarName: ReadStringIgnoreCase(registrar, "Name") ?? number,
                    OrganizationName: orgName ?? identity.LegalName,
                    Tin: ReadStringIgnoreCase(taxObject, "Tin") ?? identity.TaxId,
                    Ipn: ReadStringIgnoreCase(taxObject, "Ipn"),
                    CashDeskNumber: ReadLongIgnoreCase(registrar, "NumLocal") is > 0 ? ReadLongIgnoreCase(registrar, "NumLocal")!.Value : 1,
                    Closed: closed,
                    IsActive: !closed));
            }
        }

        // The whole Objects reply is saved as an exchange on whichever registrar the store returns
        // for the company; when it returns none, nothing is saved.
        var selected = _store.GetRegistrar(ownerIdentityId, company.Id);
        if (selected is not null)
        {
            _store.SaveRegistrarExchange(selected.Id, null, result.ToJsonString());
        }
        return result;
    }

    public async Task<RegistrarRefreshResult?> RefreshRegistrarsAfterImportAsync(string ownerIdentityId, string companyId, CancellationToken cancellationToken)
    {
        // Set once before the loop and not reset here.
        IgnoreKnedpOutage.Value = true;
        // The attempt counter goes up only after a caught failure. With 3 attempts, failures on
        // attempts 1 and 2 are logged and waited out. On attempt 3 the filter is false, so that
        // DpsTransportException reaches the caller. Other exceptions are never retried, and a
        // cancelled delay throws instead of retrying.
        for (var attempt = 1; ; )
        {
            try
            {
                return await RefreshRegistrarsAsync(ownerIdentityId, companyId, cancellationToken);
            }
            catch (DpsTransportException exception) when (attempt < ImportRegistrarRefreshAttempts)
            {
                _logger.LogWarning(
                    "Register refresh after import failed (attempt {Attempt}/{Attempts}); retrying in {DelaySeconds:0} s. CompanyId={CompanyId} Error={Error} Reason={Reason}",
                    attempt,
                    ImportRegistrarRefreshAttempts,
                    ImportRegistrarRefreshRetryDelay.TotalSeconds,
                    companyId,
                    exception.Message,
                    exception.Reason);
                await Task.Delay(ImportRegistrarRefreshRetryDelay, cancellationToken);
            }
            attempt++;
        }
    }

    public async Task<RegistrarRefreshResult?> RefreshRegistrarsAsync(string ownerIdentityId, string companyId, CancellationToken cancellationToken)
    {
        var company = _store.GetCompanies(ownerIdentityId).FirstOrDefault(item => item.Id == companyId)
            ?? throw new FiscalRequestException(404, "Компанію не знайдено.");
        var result = await SignedCommandAsync(companyId, new JsonObject
        {
            ["Command"] = "Objects",
            ["UID"] = NewUid()
        }, cancellationToken);
        if (result is null)
        {
            return null;
        }

        // The counters report distinct fiscal numbers per status: a number seen open twice counts
        // once, and a number seen both open and closed counts in both. skipped counts every entry
        // with a blank number, duplicates included.
        var active = 0;
        var closed = 0;
        var skipped = 0;
        var activeNumbers = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var closedNumbers = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // Throws when TaxObjects is missing, so a reply without that list never reaches the
        // placeholder removal below.
        var taxObjects = GetPropertyIgnoreCase(result, "TaxObjects")?.AsArray()
            ?? throw new System.IO.InvalidDataException("Відповідь ДПС не містить переліку TaxObjects.");
        foreach (var taxObject in taxObjects)
        {
            var orgName = ReadStringIgnoreCase(taxObject, "OrgName")?.Trim();
            if (string.IsNullOrWhiteSpace(orgName))
            {
                orgName = null;
            }
            else
            {
                _store.UpdateCompanyLegalName(ownerIdentityId, company.Id, orgName);
            }
            var registrars = GetPropertyIgnoreCase(taxObject, "TransactionsRegistrars")?.AsArray() ?? [];
            foreach (var registrar in registrars)
            {
                var number = ReadStringIgnoreCase(registrar, "NumFiscal");
                if (string.IsNullOrWhiteSpace(number))
                {
                    skipped++;
                    continue;
                }

                var isClosed = ReadBoolIgnoreCase(registrar, "Closed");
                if (isClosed)
                {
                    if (closedNumbers.Add(number))
                    {
                        closed++;
                    }
                }
                else if (activeNumbers.Add(number))
                {
                    active++;
                }
                // Every entry is upserted even when its number was already counted, so for a
                // repeated number the last occurrence in the reply is what ends up stored.
                _store.UpsertRegistrar(new FiscalRegistrarUpsert(
                    CompanyId: company.Id,
                    FiscalNumber: number,
                    PointName: ReadStringIgnoreCase(taxObject, "Name") ?? ReadStringIgnoreCase(registrar, "Name") ?? "ПРРО",
                    PointAddress: ReadStringIgnoreCase(taxObject, "Address") ?? string.Empty,
                    RegistrarName: ReadStringIgnoreCase(registrar, "Name") ?? number,
                    OrganizationName: orgName ?? company.LegalName,
                    Tin: ReadStringIgnoreCase(taxObject, "Tin") ?? company.TaxId,
                    Ipn: ReadStringIgnoreCase(taxObject, "Ipn"),
                    CashDeskNumber: ReadLongIgnoreCase(registrar, "NumLocal") is > 0 ? ReadLongIgnoreCase(registrar, "NumLocal")!.Value : 1,
                    Closed: isClosed,
                    IsActive: !isClosed));
            }
        }
        // Runs only after all upserts, and its count is reported as removed.
        var removed = _store.RemoveUnlinkedRegistrarPlaceholders(companyId);
        var selected = _store.GetRegistrar(ownerIdentityId, companyId);
        if (selected is not null)
        {
            _store.SaveRegistrarExchange(selected.Id, null, result.ToJsonString());
        }

        return new RegistrarRefreshResult(active, closed, skipped, removed);
    }

    public async Task<System.Text.Json.Nodes.JsonNode?> GetStateAsync(string companyId, string fiscalNumber, CancellationToken cancellationToken)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        // A registrar in manual offline mode that has saved state is answered from that state with
        // no network call. Without saved state it goes online like any other registrar.
        if (registrar.ManualOffline && registrar.StateJson is not null)
        {
            return System.Text.Json.Nodes.JsonNode.Parse(registrar.StateJson);
        }
        try
        {
            // The generation and the start timestamp are captured before the signed call and
            // passed to RememberState with the result, so that call sees what was current when the
            // request began.
            var generation = CachedStateGeneration(registrar.Id);
            var fetchedAt = Stopwatch.GetTimestamp();
            var value = await SignedCommandAsync(registrar, StateCommand(registrar), cancellationToken);
            RememberState(registrar, value, generation, fetchedAt);
            return Redact(value);
        }
        catch (DpsTransportException exception) when (registrar.StateJson is not null)
        {
            _logger.LogWarning(exception, "DPS unavailable; using the last known register state. FN={FiscalNumber} Reason={Reason}", registrar.FiscalNumber, exception.Reason ?? exception.Message);
            return System.Text.Json.Nodes.JsonNode.Parse(registrar.StateJson);
        }
    }

    public async Task<FiscalOperatorState> GetOperatorStateAsync(string companyId, string fiscalNumber, CancellationToken cancellationToken)
    {
        var registrar = RequireRegistrar(companyId, fiscalNumber);
        // The registrar is reloaded after the lock is acquired, so the read uses what earlier lock
        // holders wrote. await using releases the gate when the method ends, even if it throws.
        await using var gate = await LockAsync(registrar.Id, cancellationToken);
        registrar = Reload(registrar);
        return await ReadOperatorStateWithinLockAsync(registrar, cancellationToken);
    }
}
