/*
 * Supports the fiscal workflow by signing documents, persisting and caching registrar state,
 * resolving the registrar for the signed-in cashier, building requests and drafts, and parsing
 * shift totals from server JSON. Signing consults a per-certificate record of recent
 * timestamp-service failures so repeat attempts fail fast. Every store, take or invalidation of a
 * registrar's cached state bumps a generation counter. A store succeeds only if the generation it
 * was given still matches, so concurrent changes discard stale answers. Per-registrar semaphores
 * serialize ordinary work and delivery separately.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class FiscalService
{
    // Signs with a KNEDP timestamp; a network failure is remembered per certificate so that
    // later documents fail fast until the outage lifetime has passed.
    private byte[] SignWithTimestamp(string certificateFile, byte[] content, EncryptedCertificateStore.StoredKeyContainer key)
    {
        // Unless IgnoreKnedpOutage is set, a failure recorded for this certificate within
        // KnedpOutageLifetime aborts before any signing; with a 60 s lifetime and a failure at
        // 10:00:00, a call at 10:00:30 throws here and one at 10:01:01 tries again.
        if (!IgnoreKnedpOutage.Value
            && _knedpUnreachableAt.TryGetValue(certificateFile, out var failedAt)
            && failedAt + KnedpOutageLifetime > DateTimeOffset.UtcNow)
        {
            _logger.LogInformation(
                "Skipping online signing: KNEDP was unreachable at {FailedAt:O}; next attempt after {RetryAfter:O}. Certificate={CertificateFile}",
                failedAt, failedAt + KnedpOutageLifetime, certificateFile);
            // Reported as a transport failure of a request that was never sent.
            throw new DpsTransportException("КНЕДП (позначка часу) нещодавно був недоступний; повторна спроба пізніше.", null)
            {
                RequestNotSent = true,
                Reason = $"KNEDP unreachable since {failedAt:O} (remembered for {KnedpOutageLifetime.TotalSeconds:0} s)"
            };
        }

        try
        {
            // The signature is requested with a qualified timestamp; a network error from this
            // call is what the catch below records as an outage.
            var signed = _signer.SignAttached(content, key, qualifiedTimestamp: true);
            // Success clears any remembered outage for this certificate, and because TryRemove
            // succeeds for only one caller, the recovery message is logged once.
            if (_knedpUnreachableAt.TryRemove(certificateFile, out var unreachableSince))
            {
                _logger.LogInformation(
                    "KNEDP reachable again; online signing restored. UnreachableSince={FailedAt:O} Certificate={CertificateFile}",
                    unreachableSince, certificateFile);
            }
            return signed;
        }
        catch (UapkiException exception) when (exception.IsNetworkError)
        {
            // Overwritten on every network failure, so the fail-fast window restarts from the
            // latest failure rather than the first.
            _knedpUnreachableAt[certificateFile] = DateTimeOffset.UtcNow;
            _logger.LogWarning(
                "UAPKI could not reach KNEDP while signing; treating it as fiscal server unavailable for {OutageSeconds:0} s. ErrorCode={ErrorCode} ErrorName={ErrorName} Method={Method} MethodMs={MethodMs} Message={Message} Certificate={CertificateFile}",
                KnedpOutageLifetime.TotalSeconds, exception.ErrorCode, exception.ErrorName, exception.Method,
                exception.ElapsedMs, exception.Message, certificateFile);
            // Only UapkiException with IsNetworkError is caught; other signer errors propagate
            // unchanged, while this one keeps the original as inner exception and is flagged
            // RequestNotSent like the fast-fail path.
            throw new DpsTransportException($"Не вдалося зв'язатися з КНЕДП для позначки часу (UAPKI {exception.ErrorCode}).", exception)
            {
                RequestNotSent = true,
                Reason = exception.Message
            };
        }
    }

    /// <summary>
    /// On success the returned record still holds the container bytes and the caller owns wiping
    /// them; on any exception, including cancellation or a failed Update, the finally block zeroes
    /// the container.
    /// </summary>
    private async Task<EncryptedCertificateStore.StoredKeyContainer> LoadSigningKeyAsync(string certificateFile, CancellationToken cancellationToken)
    {
        var key = _certificates.Load(certificateFile);
        // Set to true only immediately before a successful return, so every throwing path leaves
        // it false.
        var transferContainer = false;
        try
        {
            if (key.Certificate is { Length: > 0 })
            {
                // A stored owner certificate is used as is; the container moves to the caller.
                transferContainer = true;
                return key;
            }

            var identity = await _inspector.InspectKeyContainerAsync(key.Container, key.Password, null, cancellationToken);
            if (identity.Certificate is not { Length: > 0 })
            {
                // Thrown when inspection yields no certificate or an empty one; nothing is
                // persisted and the container is wiped.
                throw new IssuerDiscoveryException("Не вдалося зберегти сертифікат власника для підпису.");
            }
            // Persist the owner certificate and key id so that later signing can reuse them.
            _certificates.Update(certificateFile, key.Container, key.Password, identity.Certificate, identity.KeyId);
            transferContainer = true;
            // A with-expression copies the record shallowly, so the result shares the same
            // Container array as key; zeroing it in finally would destroy the caller's key, which
            // is why the flag is set first.
            return key with { Certificate = identity.Certificate, KeyId = identity.KeyId };
        }
        finally
        {
            if (!transferContainer)
            {
                CryptographicOperations.ZeroMemory(key.Container);
            }
        }
    }

    private byte[] Unwrap(byte[] body)
    {
        // Bodies that are empty or start with one of the listed byte values are passed through as
        // they are; anything else is treated as signed and goes to verification and extraction.
        if (body.Length == 0 || body[0] is 32 or 60 or 91 or 123 or 0xEF)
        {
            return body;
        }
        try
        {
            return _signer.ExtractVerifiedContent(body);
        }
        catch (UapkiException)
        {
            // A UapkiException during extraction falls back to the raw bytes, so the caller gets
            // either extracted content or the original body; other exception types propagate.
            return body;
        }
    }

    /// <summary>
    /// Null state saves nothing and only invalidates the cache; a null cacheGeneration always
    /// invalidates after saving. fetchedAt is compared with Stopwatch.GetElapsedTime in
    /// TakeCachedState, so it must be a Stopwatch timestamp.
    /// </summary>
    private void RememberState(FiscalRegistrarRecord registrar, JsonNode? state, long? cacheGeneration = null, long fetchedAt = 0)
    {
        if (state is null)
        {
            InvalidateCachedState(registrar.Id);
            return;
        }

        // A manual offline switch is kept: a state answer does not bring the registrar back online.
        var existing = _store.GetRegistrarById(registrar.Id);
        // In this case the state is not even saved, only the cache is dropped.
        if (existing is { ManualOffline: true })
        {
            InvalidateCachedState(registrar.Id);
            return;
        }

        // These values are read before Redact runs, so the seed still reaches the store as its own
        // argument while being stripped from the saved JSON.
        var offlineSessionId = ReadString(state, "OfflineSessionId");
        var offlineSeed = ReadString(state, "OfflineSeed");
        var nextLocalNumber = ReadLong(state, "NextLocalNum");
        // Redact removes OfflineSeed from the same object it is given, so after this call the
        // caller's state node no longer contains it either.
        _store.SaveRegistrarExchange(registrar.Id, Redact(state)?.ToJsonString(), null,
            nextLocalNumber, ReadLong(state, "OfflineNextLocalNum"), offlineSessionId, offlineSeed, ReadBool(state, "Testing"));
        // The answer is cached only for an open shift with nothing left to deliver.
        if (cacheGeneration is { } generation
            && ReadLong(state, "ShiftState") is 1
            && nextLocalNumber is > 0
            && !_store.HasUndeliveredDocuments(registrar.Id))
        {
            // Example: ShiftState 1, NextLocalNum 42, nothing undelivered and generation 7 passed
            // in; the entry is stored only if the cache is still at 7, which then becomes 8.
            // NextLocalNum 0 or missing invalidates instead.
            StoreCachedState(registrar.Id, generation, nextLocalNumber.Value, fetchedAt);
        }
        else
        {
            InvalidateCachedState(registrar.Id);
        }
    }

    /// <summary>
    /// One cache object per registrar, created lazily; the object itself is the lock used by every
    /// accessor below, and ConcurrentDictionary keeps a single instance even if the factory runs
    /// twice.
    /// </summary>
    private RegistrarStateCache StateCacheFor(string registrarId)
        => _stateCache.GetOrAdd(registrarId, _ => new RegistrarStateCache());

    /// <summary>
    /// A value read here and later passed to RememberState lets the store be dropped if anything
    /// changed the cache in the meantime.
    /// </summary>
    private long CachedStateGeneration(string registrarId)
    {
        var cache = StateCacheFor(registrarId);
        lock (cache) return cache.Generation;
    }

    private void StoreCachedState(string registrarId, long expectedGeneration, long nextLocalNumber, long fetchedAt)
    {
        var cache = StateCacheFor(registrarId);
        lock (cache)
        {
            // Every store, take and invalidation increments Generation, so a stale value (read 5,
            // then an invalidation made it 6) turns this into a no-op; a successful store also
            // increments, so two fetches started from the same generation cannot both store.
            if (cache.Generation != expectedGeneration) return;
            cache.Generation++;
            cache.State = new(nextLocalNumber, fetchedAt);
        }
    }

    private void InvalidateCachedState(string registrarId)
    {
        var cache = StateCacheFor(registrarId);
        lock (cache)
        {
            cache.Generation++;
            cache.State = null;
        }
    }

    /// <summary>
    /// Consumes the entry: it is cleared and the generation bumped even when it has expired, so a
    /// cached answer is handed out at most once. The returned generation is the new value, usable
    /// for a later store.
    /// </summary>
    private (CachedRegistrarState? State, long Generation) TakeCachedState(string registrarId)
    {
        var cache = StateCacheFor(registrarId);
        lock (cache)
        {
            var state = cache.State;
            cache.State = null;
            cache.Generation++;
            // FetchedAt is a Stopwatch timestamp; an entry older than CachedStateLifetime is
            // discarded rather than returned.
            return (state is not null && Stopwatch.GetElapsedTime(state.FetchedAt) <= CachedStateLifetime
                ? state
                : null, cache.Generation);
        }
    }

    /// <summary>
    /// Saves the next local number and the ticket's offline session id and seed without state JSON,
    /// and leaves the state cache untouched.
    /// </summary>
    private void RememberTicket(FiscalRegistrarRecord registrar, FiscalTicket ticket, long nextLocalNumber)
        => _store.SaveRegistrarExchange(
            registrar.Id, null, null, nextLocalNumber, null, ticket.OfflineSessionId, ticket.OfflineSeed);

    private static JsonNode? Redact(JsonNode? node)
    {
        // The offline seed is never persisted with the state.
        if (node is JsonObject state) state.Remove("OfflineSeed");
        return node;
    }

    /// <summary>
    /// Each copy gets a fresh 32-hex-digit id and the SHA-256 of the signed bytes. The
    /// acknowledgement time is filled only when status is "acknowledged". Type label "zrep" maps to
    /// "ZRep" and any other value to "Check". Numbers and dates are written with invariant culture
    /// in round-trip format.
    /// </summary>
    private void SaveCopy(
        FiscalRegistrarRecord registrar, string documentType, byte[] xml, byte[] signed,
        FiscalDocumentDraft draft, string? fiscalNumber, string status, bool participatesInHash = false)
    {
        _store.SaveFiscalDocument(new FiscalDocumentInsert(
            Guid.NewGuid().ToString("N"), registrar.CompanyId, registrar.Id, null, documentType, xml,
            DpsFiscalProtocol.Sha256Hex(signed), draft.PreviousDocumentHash, status, fiscalNumber,
            DateTimeOffset.UtcNow.ToString("O"),
            status == "acknowledged" ? DateTimeOffset.UtcNow.ToString("O") : null,
            draft.OrderNumber, null, draft.OfflineFiscalNumber, signed, participatesInHash,
            documentType == "zrep" ? "ZRep" : "Check",
            draft.DocType.ToString(CultureInfo.InvariantCulture),
            draft.DocSubType?.ToString(CultureInfo.InvariantCulture),
            draft.CreatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            DpsFiscalProtocol.ReadCheckTotal(xml)));
    }

    /// <summary>
    /// Converts a missing registrar into a 409 error; the cashier access check in FindRegistrar
    /// still applies and can raise 403 first.
    /// </summary>
    private FiscalRegistrarRecord RequireRegistrar(string? companyId, string? fiscalNumber)
        => FindRegistrar(companyId, fiscalNumber)
            ?? throw new FiscalRequestException(409, "Немає зареєстрованого ПРРО. Спочатку викличте отримання господарських одиниць з КЕП.");

    /// <summary>
    /// The registrar for the caller, or null when none is stored.
    /// </summary>
    public FiscalRegistrarRecord? FindRegistrar(string? companyId, string? fiscalNumber)
    {
        // With a signed-in cashier, an explicit company or fiscal number must equal the login's or
        // a 403 is thrown; null arguments are allowed and the login's values are used. Example:
        // login company A, argument B throws; argument null looks up A.
        var login = _cashierContext.Current;
        if (login is not null && ((companyId is not null && companyId != login.CompanyId)
            || (fiscalNumber is not null && fiscalNumber != login.FiscalNumber)))
        {
            throw new FiscalRequestException(403, "Користувачу не надано доступ до цього ПРРО.");
        }
        // Without a signed-in cashier the arguments are passed through as given, including nulls.
        var registrar = _store.GetRegistrar(OwnerId, login?.CompanyId ?? companyId, login?.FiscalNumber ?? fiscalNumber);
        return registrar is null ? null : ApplyCashierIdentity(registrar);
    }

    /// <summary>
    /// If the stored record has disappeared, the passed record is reused; the cashier identity is
    /// applied again either way.
    /// </summary>
    private FiscalRegistrarRecord Reload(FiscalRegistrarRecord registrar)
        => ApplyCashierIdentity(_store.GetRegistrar(OwnerId, registrar.CompanyId, registrar.FiscalNumber) ?? registrar);

    private FiscalRegistrarRecord ApplyCashierIdentity(FiscalRegistrarRecord registrar)
    {
        var current = _cashierContext.Current;
        // With no signed-in cashier the stored cashier name and certificate file are kept.
        if (current is null) return registrar;
        return registrar with
        {
            CashierName = string.IsNullOrWhiteSpace(current.HolderName) ? current.Username : current.HolderName,
            CertificateFileName = current.CertificateFileName
        };
    }

    /// <summary>
    /// Every call creates a new upper-case UID. The offline session id and seed are added only when
    /// non-blank, so a registrar without an offline session sends neither key.
    /// </summary>
    private static JsonObject StateCommand(FiscalRegistrarRecord registrar)
    {
        var command = new JsonObject
        {
            ["Command"] = "TransactionsRegistrarState",
            ["NumFiscal"] = RegistrarNumber(registrar.FiscalNumber),
            ["IncludeTaxObject"] = true,
            ["UID"] = NewUid()
        };
        if (!string.IsNullOrWhiteSpace(registrar.OfflineSessionId))
            command["OfflineSessionId"] = registrar.OfflineSessionId;
        if (!string.IsNullOrWhiteSpace(registrar.OfflineSeed))
            command["OfflineSeed"] = registrar.OfflineSeed;
        return command;
    }

    /// <summary>
    /// Blank fields fall back: Tin to TaxId, OrganizationName and CashierName to LegalName,
    /// PointName to RegistrarName. A cash desk number below 1 becomes 1, so 0 gives 1 and 3 stays
    /// 3. Receipt fields start null and collections empty until WithReceipt fills them.
    /// </summary>
    private FiscalDocumentDraft CreateDraft(
        FiscalRegistrarRecord registrar, int docType, int? subType, long orderNumber,
        bool offline, string? offlineFiscalNumber = null, string? previousHash = null, DateTimeOffset? fiscalizedAt = null)
        => new(NewUid(), docType, subType,
            string.IsNullOrWhiteSpace(registrar.Tin) ? registrar.TaxId : registrar.Tin, registrar.Ipn,
            string.IsNullOrWhiteSpace(registrar.OrganizationName) ? registrar.LegalName : registrar.OrganizationName,
            string.IsNullOrWhiteSpace(registrar.PointName) ? registrar.RegistrarName : registrar.PointName,
            registrar.PointAddress, fiscalizedAt ?? DpsFiscalProtocol.UkrainianNow(), orderNumber,
            registrar.CashDeskNumber < 1 ? 1 : registrar.CashDeskNumber, registrar.FiscalNumber,
            string.IsNullOrWhiteSpace(registrar.CashierName) ? registrar.LegalName : registrar.CashierName,
            null, offline, IsTestingMode(registrar), offlineFiscalNumber, previousHash,
            null, null, null, null, null, null, null, null, null, null,
            Array.Empty<FiscalProductDraft>(), Array.Empty<FiscalPaymentDraft>(), Array.Empty<FiscalTaxDraft>());

    /// <summary>
    /// Null input returns the draft unchanged; otherwise the receipt fields and the product,
    /// payment and tax collections replace the draft's wholesale.
    /// </summary>
    private static FiscalDocumentDraft WithReceipt(FiscalDocumentDraft draft, FiscalReceiptInput? input)
        => input is null ? draft : draft with
        {
            Comment = input.Comment,
            ReturnFiscalNumber = input.ReturnFiscalNumber,
            StornoFiscalNumber = input.StornoFiscalNumber,
            Sum = input.Sum,
            NoRoundSum = input.NoRoundSum,
            RoundSum = input.RoundSum,
            DiscountSum = input.DiscountSum,
            PartPayType = input.PartPayType,
            PartPaySum = input.PartPaySum,
            PartPayPercent = input.PartPayPercent,
            PrepaymentFiscalNumber = input.PrepaymentFiscalNumber,
            Products = input.Products,
            Payments = input.Payments,
            Taxes = input.Taxes
        };

    private void EnsureOfflineAllowed(FiscalRegistrarRecord registrar)
    {
        var now = DateTimeOffset.UtcNow;
        // The chain start wins over the session start; if neither parses as a date, no limit is
        // enforced.
        var chainStarted = registrar.OfflineChainStartedAtUtc ?? registrar.OfflineStartedAtUtc;
        // Example: with a chain started 170 hours ago and a 168-hour MaxOfflineChain, the limit is
        // exceeded.
        if (DateTimeOffset.TryParse(chainStarted, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var started)
            && now - started > DpsFiscalProtocol.MaxOfflineChain)
        {
            // The company override only logs a warning and lets offline work continue.
            if (_store.GetIgnoreOfflineChainLimit(registrar.CompanyId))
            {
                _logger.LogWarning("The 168-hour offline chain limit is exceeded but disabled in the company settings. FN={FiscalNumber} ChainStarted={ChainStarted}",
                    registrar.FiscalNumber, chainStarted);
                return;
            }
            // Each offline cause gets its own exact message, so the cashier sees what stops work.
            if (_licenseGate.Evaluate(registrar).Kind == BrilelorLicenseDecisionKind.ForceOffline)
            {
                throw new FiscalRequestException(409,
                    "Вичерпано 168 годин безперервної офлайн-роботи. Каса працює офлайн, бо Brilelor не підтверджує ліцензію (немає зв'язку з licensing.example). Відновіть зв'язок із Brilelor або вимкніть обмеження 168 годин у налаштуваннях компанії, щоб продовжити роботу.");
            }
            throw new FiscalRequestException(409,
                "Вичерпано 168 годин безперервної офлайн-роботи. Дочекайтесь відновлення зв'язку з ДПС або вимкніть обмеження 168 годин у налаштуваннях компанії, щоб продовжити роботу.");
        }
    }

    public static ZReportTotals ReadTotals(JsonNode? totals)
    {
        // A missing Totals object or missing Real, Ret or Cash section yields null parts instead
        // of an error; sections that are present must be complete.
        var totalsNode = totals?["Totals"];
        return new ZReportTotals(ReadPay(totalsNode?["Real"]), ReadPay(totalsNode?["Ret"]), ReadCash(totalsNode?["Cash"]));
    }

    public static (decimal ServiceInput, decimal ServiceOutput) ResolveServiceTotals(
        JsonNode? totals, decimal localServiceInput, decimal localServiceOutput)
    {
        // The server value wins whenever present and parseable, even zero:
        // {"totals":{"serviceinput":100}} with local 90 and 20 gives (100, 20).
        var node = GetPropertyIgnoreCase(totals, "Totals");
        // Property names are matched ignoring case; missing values fall back to the local totals.
        return (
            ReadDecimalIgnoreCase(node, "ServiceInput") ?? localServiceInput,
            ReadDecimalIgnoreCase(node, "ServiceOutput") ?? localServiceOutput);
    }

    /// <summary>
    /// Sum and OrdersCount are required and every PayForm and Tax item must carry its required
    /// fields, otherwise InvalidDataException is thrown. Missing PayForm or Tax arrays give empty
    /// lists, while a present non-array value makes AsArray throw.
    /// </summary>
    private static ZPayTotals? ReadPay(JsonNode? node)
    {
        if (node is null) return null;
        var amount = ReadDecimal(node, "Sum")
            ?? throw new InvalidDataException("DPS shift payment totals do not include Sum.");
        var count = ReadLong(node, "OrdersCount")
            ?? throw new InvalidDataException("DPS shift payment totals do not include OrdersCount.");
        var payForm = (node["PayForm"]?.AsArray() ?? new JsonArray()).Select(item =>
        {
            if (ReadLong(item, "PayFormCode") is not { } code)
            {
                throw new InvalidDataException("DPS shift payment form does not include PayFormCode.");
            }
            // The range check precedes the int cast because an unchecked cast wraps silently:
            // 4294967297 would become 1.
            if (code is < int.MinValue or > int.MaxValue)
            {
                throw new InvalidDataException("DPS shift payment form has an invalid PayFormCode.");
            }

            return new ZPayFormTotals(
                (int)code,
                ReadString(item, "PayFormName") ?? throw new InvalidDataException("DPS shift payment form does not include PayFormName."),
                ReadDecimal(item, "Sum") ?? throw new InvalidDataException("DPS shift payment form does not include Sum."));
        }).ToList();
        // Checked only after the payment forms are parsed, so a bad form item is reported before
        // an out-of-range count.
        if (count is < int.MinValue or > int.MaxValue)
        {
            throw new InvalidDataException("DPS shift payment totals have an invalid OrdersCount.");
        }

        var tax = (node["Tax"]?.AsArray() ?? new JsonArray()).Select(item =>
        {
            if (ReadLong(item, "Type") is not { } type)
            {
                throw new InvalidDataException("DPS shift tax totals do not include Type.");
            }
            if (type is < int.MinValue or > int.MaxValue)
            {
                throw new InvalidDataException("DPS shift tax totals have an invalid Type.");
            }

            // Sign is set only from a JSON boolean; a string such as "true" or a missing value
            // gives null. Letter, TurnoverDiscount and SourceSum are optional.
            return new ZTaxTotals(
                (int)type,
                ReadString(item, "Name") ?? throw new InvalidDataException("DPS shift tax totals do not include Name."),
                ReadString(item, "Letter"),
                ReadDecimal(item, "Prc") ?? throw new InvalidDataException("DPS shift tax totals do not include Prc."),
                (item?["Sign"] as JsonValue)?.TryGetValue<bool>(out var sign) == true ? sign : null,
                ReadDecimal(item, "Turnover") ?? throw new InvalidDataException("DPS shift tax totals do not include Turnover."),
                ReadDecimal(item, "TurnoverDiscount"),
                ReadDecimal(item, "SourceSum"),
                ReadDecimal(item, "Sum") ?? throw new InvalidDataException("DPS shift tax totals do not include Sum."));
        }).ToList();

        return new ZPayTotals(amount, (int)count, payForm, tax, ReadDecimal(node, "RndSum"), ReadDecimal(node, "NoRndSum"));
    }

    /// <summary>
    /// Same rules as payment totals: Sum and an int-range OrdersCount are required, an absent
    /// section gives null.
    /// </summary>
    private static ZCashTotals? ReadCash(JsonNode? node)
    {
        if (node is null) return null;
        var amount = ReadDecimal(node, "Sum")
            ?? throw new InvalidDataException("DPS shift cash totals do not include Sum.");
        var count = ReadLong(node, "OrdersCount")
            ?? throw new InvalidDataException("DPS shift cash totals do not include OrdersCount.");
        if (count is < int.MinValue or > int.MaxValue)
        {
            throw new InvalidDataException("DPS shift cash totals have an invalid OrdersCount.");
        }

        return new ZCashTotals(amount, (int)count);
    }

    /// <summary>
    /// One SemaphoreSlim(1, 1) per registrar, kept for the process lifetime; cancellation while
    /// waiting throws without taking the gate, and the returned Releaser carries the gate.
    /// </summary>
    private async Task<Releaser> LockAsync(string registrarId, CancellationToken cancellationToken)
    {
        var gate = _locks.GetOrAdd(registrarId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        return new Releaser(gate);
    }

    /// <summary>
    /// Uses a separate dictionary, so holding the ordinary registrar lock neither blocks nor is
    /// blocked by delivery for the same registrar.
    /// </summary>
    private async Task<Releaser> DeliveryLockAsync(string registrarId, CancellationToken cancellationToken)
    {
        var gate = _deliveryLocks.GetOrAdd(registrarId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        return new Releaser(gate);
    }

    /// <summary>
    /// 36 characters with hyphens, upper-cased.
    /// </summary>
    private static string NewUid() => Guid.NewGuid().ToString("D").ToUpperInvariant();

    public static string? ReadString(JsonNode? node, string name)
    {
        // A missing property or JSON null gives null.
        var value = node?[name];
        if (value is null) return null;
        try { return value.GetValue<string>(); }
        catch (InvalidOperationException) { return value.ToJsonString().Trim('"'); }
    }

    // Fiscal numbers may arrive as JSON strings or numbers; surrounding quotes and whitespace are trimmed.
    public static string? ReadFiscalNumber(JsonNode? node, string name)
    {
        // Example: " \"4000\" " becomes "4000"; a blank or empty value becomes null.
        var value = ReadString(node, name)?.Trim().Trim('"').Trim();
        return value is { Length: > 0 } ? value : null;
    }

    private static JsonNode? GetPropertyIgnoreCase(JsonNode? node, string name)
        => node is JsonObject obj
            ? obj.FirstOrDefault(property => string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase)).Value
            : null;

    private static string? ReadStringIgnoreCase(JsonNode? node, string name)
    {
        var value = GetPropertyIgnoreCase(node, name);
        if (value is null) return null;
        try { return value.GetValue<string>(); }
        catch (InvalidOperationException) { return value.ToJsonString().Trim('"'); }
    }

    private static long? ReadLongIgnoreCase(JsonNode? node, string name)
    {
        var value = GetPropertyIgnoreCase(node, name);
        if (value is null) return null;
        // Non-numeric JSON falls back to parsing the text, so the string "57" reads as 57 and
        // "abc" as null.
        try { return value.GetValue<long>(); }
        catch (InvalidOperationException) { return long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null; }
    }

    private static decimal? ReadDecimalIgnoreCase(JsonNode? node, string name)
    {
        var value = GetPropertyIgnoreCase(node, name);
        if (value is null) return null;
        // The fallback accepts sign and thousands separators with invariant culture, so "1,234.50"
        // reads as 1234.50.
        try { return value.GetValue<decimal>(); }
        catch (InvalidOperationException) { return decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : null; }
    }

    private static bool ReadBoolIgnoreCase(JsonNode? node, string name)
    {
        // Missing, null or non-boolean values, including the string "true", all read as false.
        try { return GetPropertyIgnoreCase(node, name)?.GetValue<bool>() ?? false; }
        catch (InvalidOperationException) { return false; }
    }

    public static long? ReadLong(JsonNode? node, string name)
    {
        var value = node?[name];
        if (value is null) return null;
        // A string "57" parses to 57; unparseable text yields null rather than an exception.
        try { return value.GetValue<long>(); }
        catch (InvalidOperationException) { return long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null; }
    }

    public static decimal? ReadDecimal(JsonNode? node, string name)
    {
        var value = node?[name];
        if (value is null) return null;
        // String values are parsed with invariant culture, so a comma is a group separator, never
        // a decimal point.
        try { return value.GetValue<decimal>(); }
        catch (InvalidOperationException) { return decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : null; }
    }
}
