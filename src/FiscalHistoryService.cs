/*
 * Pulls shift and document history for an open fiscal register from the DPS service through
 * FiscalService, stores it in LocalDataStore, and serves listings and single documents from that
 * store. FetchShiftsAsync splits a period into Kyiv calendar-month windows, fetches them in
 * parallel and upserts the shifts. ImportShiftAsync then lists one stored shift's documents, drops
 * numbers already saved, and downloads the rest as XML. Every DPS call goes through DpsAsync,
 * which caps concurrent calls per register with a static semaphore shared by all instances and
 * retries busy rejections. A shift must be fetched before it can be imported, because the import
 * looks the shift up in the store.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace Brilelor.Windows.Infrastructure;

public sealed class FiscalHistoryService
{
    /// <summary>
    /// Keyed by register id plus shift id. The dictionary is static, so two service instances
    /// importing the same shift still run one after the other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ImportLocks = new();
    /// <summary>
    /// One gate per register id, shared by shift fetches, document listing and document downloads.
    /// This keeps the combined number of in-flight DPS calls for one register at
    /// DpsHistoryConcurrency.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> DpsGates = new();

    /// <summary>
    /// Also the MaxDegreeOfParallelism for document downloads, so a single import can occupy every
    /// slot of its register's gate.
    /// </summary>
    private const int DpsHistoryConcurrency = 4;
    /// <summary>
    /// The DpsRejectedException.ErrorCode that RetryWhenDpsBusyAsync treats as retryable. Any other
    /// code propagates on the first attempt.
    /// </summary>
    private const string DpsBusyErrorCode = "11";

    public FiscalHistoryService(
        LocalDataStore store,
        FiscalService fiscal,
        ILogger<FiscalHistoryService> logger)
    {
        _store = store;
        _fiscal = fiscal;
        _logger = logger;
    }

    private readonly LocalDataStore _store;
    private readonly FiscalService _fiscal;
    private readonly ILogger<FiscalHistoryService> _logger;

    /// <summary>
    /// Takes a slot in the register's gate, then runs the action with busy-retry. The slot stays
    /// held through every retry delay, so a retrying call keeps counting against the limit. If
    /// cancellation happens while waiting, WaitAsync throws before the try, so no slot is released
    /// that was never taken.
    /// </summary>
    private static async Task<T> DpsAsync<T>(
        string registrarId,
        Func<Task<T>> action,
        CancellationToken cancellationToken)
    {
        var gate = DpsGates.GetOrAdd(registrarId, _ => new SemaphoreSlim(DpsHistoryConcurrency, DpsHistoryConcurrency));
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await RetryWhenDpsBusyAsync(action, cancellationToken);
        }
        finally
        {
            // Released in finally so a failed or cancelled call never leaks a slot.
            gate.Release();
        }
    }

    /// <summary>
    /// Fetches all windows, and only after every one has succeeded does it upsert any shift. If one
    /// window throws, Task.WhenAll rethrows and nothing from this fetch is stored. The returned
    /// list is re-read from the store for [from, to], paired with a Ukrainian diagnostic.
    /// </summary>
    public async Task<HistoryShiftFetchResult> FetchShiftsAsync(
        string companyId,
        string fiscalNumber,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken cancellationToken)
    {
        var registrar = RequireOpenRegister(companyId, fiscalNumber);
        var windows = SplitPeriod(from, to);
        var received = 0;
        var emptyWindows = new List<string>();

        _logger.LogInformation(
            "DPS history fetch started Company={CompanyId} FN={FiscalNumber} From={From:O} To={To:O} Windows={Windows}",
            companyId, fiscalNumber, from, to, windows.Count);

        // Results go into arrays indexed by window position. The parallel lambdas can then write
        // without locking, and the results are processed in chronological order afterwards.
        var windowItems = new List<JsonNode>[windows.Count];
        var windowPayloads = new JsonNode[windows.Count];
        await Task.WhenAll(windows.Select(async (window, index) =>
        {
            try
            {
                var response = await DpsAsync(
                    registrar.Id,
                    () => _fiscal.ShiftsAsync(companyId, fiscalNumber, window.StartUtc, window.EndUtc, cancellationToken),
                    cancellationToken);
                windowPayloads[index] = response;
                windowItems[index] = ReadArray(response, "Shifts").ToList();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "DPS Shifts failed Company={CompanyId} FN={FiscalNumber} From={From:O} To={To:O}",
                    companyId,
                    fiscalNumber,
                    window.StartUtc,
                    window.EndUtc);
                // Rethrown after logging so the failure surfaces from Task.WhenAll and aborts the
                // whole fetch.
                throw;
            }
        }));

        for (var index = 0; index < windows.Count; index++)
        {
            var items = windowItems[index];
            received += items.Count;
            // An empty window is recorded with its Kyiv dates and a description of the raw
            // payload. This lets the diagnostic explain why that month returned nothing.
            if (items.Count == 0)
            {
                emptyWindows.Add(
                    $"{windows[index].StartUtc:yyyy-MM-dd}–{windows[index].EndUtc:yyyy-MM-dd}: " +
                    $"{FiscalService.DescribeDpsPayload(windowPayloads[index], "Shifts")}");
            }

            foreach (var item in items)
            {
                var dpsShiftId = ReadString(item, "ShiftId");
                var openShiftNumber = ReadString(item, "OpenShiftFiscalNum");
                // A shift needs at least one identifier. ShiftId, or OpenShiftFiscalNum when
                // ShiftId is null, becomes the key passed first to the upsert, and
                // ImportShiftAsync matches against both fields later.
                if (string.IsNullOrWhiteSpace(dpsShiftId) && string.IsNullOrWhiteSpace(openShiftNumber))
                {
                    throw new InvalidDataException("Зміна ДПС не містить ShiftId або OpenShiftFiscalNum.");
                }

                // Opened is required, because the stored open time drives period filtering and
                // serves as the fallback document time during import. Closed may be absent, for
                // example for a shift that is still open.
                var openedAt = ReadDateTime(item, "Opened")
                               ?? throw new InvalidDataException("Зміна " + (dpsShiftId ?? openShiftNumber) + " не містить коректної дати відкриття.");
                var closedAt = ReadDateTime(item, "Closed");
                _store.UpsertHistoryShift(new HistoryShiftInsert(
                    companyId,
                    registrar.Id,
                    dpsShiftId ?? openShiftNumber!,
                    dpsShiftId,
                    openShiftNumber,
                    ReadString(item, "CloseShiftFiscalNum"),
                    ReadString(item, "ZRepFiscalNum"),
                    openedAt.ToString("O", CultureInfo.InvariantCulture),
                    closedAt?.ToString("O", CultureInfo.InvariantCulture),
                    ReadString(item, "OpenName"),
                    ReadString(item, "CloseName"),
                    ReadBool(item, "Testing")));
            }
        }

        // The result comes from the store, not from the DPS response. It can therefore include
        // shifts saved by earlier fetches and omit ones DPS returned outside the period. Example:
        // DPS returns 12 shifts and the store lists 10 for the period, so the note about shifts
        // outside the period is appended.
        var listed = _store.ListRegisterShifts(_fiscal.OwnerId, companyId, fiscalNumber, from, to);
        var diagnostic =
            $"ДПС повернула {received} змін ({windows.Count} запитів за календарними місяцями). " +
            $"Після фільтра періоду видно {listed.Count}.";
        if (received > listed.Count)
        {
            diagnostic += " Частина змін не потрапила у вибраний період за датою відкриття.";
        }
        if (emptyWindows.Count > 0)
        {
            // At most the first three empty windows are listed, to keep the diagnostic short.
            diagnostic += " Порожні вікна: " + string.Join(" | ", emptyWindows.Take(3));
        }

        // A probe is made only when DPS returned no shifts at all. It appends the registrar's
        // server-side state as context.
        if (received == 0)
        {
            diagnostic += " " + await DescribeRegistrarStateAsync(companyId, fiscalNumber, cancellationToken);
        }

        _logger.LogInformation(
            "DPS history fetch finished Company={CompanyId} FN={FiscalNumber} Received={Received} Listed={Listed} Diagnostic={Diagnostic}",
            companyId, fiscalNumber, received, listed.Count, diagnostic);

        return new HistoryShiftFetchResult(listed, diagnostic);
    }

    /// <summary>
    /// This is a best-effort probe. Any failure is logged and replaced by a fixed sentence, so
    /// FetchShiftsAsync still returns its diagnostic.
    /// </summary>
    private async Task<string> DescribeRegistrarStateAsync(
        string companyId,
        string fiscalNumber,
        CancellationToken cancellationToken)
    {
        try
        {
            var state = await _fiscal.GetStateAsync(companyId, fiscalNumber, cancellationToken);
            // Both values are read case-insensitively and are null when missing or non-integer.
            // Null values print as the placeholder word.
            var nextLocalNum = ReadLong(state, "NextLocalNum");
            var shiftState = ReadLong(state, "ShiftState");
            var diagnostic =
                $"Стан цього ПРРО на тому самому сервері: ShiftState={shiftState?.ToString(CultureInfo.InvariantCulture) ?? "немає"}, " +
                $"NextLocalNum={nextLocalNum?.ToString(CultureInfo.InvariantCulture) ?? "немає"}.";
            // When NextLocalNum is exactly 1, an extra explanation is appended. According to its
            // text, the server has registered no document for this fiscal number.
            if (nextLocalNum == 1)
            {
                diagnostic +=
                    " NextLocalNum=1 означає, що фіскальний сервер ЄВПЕЗ не реєстрував жодного документа " +
                    "по цьому номеру. Якщо при цьому в Електронному кабінеті по цьому ФН видно звіти " +
                    "(особливо з літеро-цифровими номерами документів), їх було передано іншим каналом ДПС — " +
                    "ФСКО Електронного кабінету (gRPC, напр. безкоштовне ПРРО ДПС). Той протокол не має " +
                    "API для вивантаження історії; скористайтеся «Експорт в Excel» у кабінеті платника.";
            }

            return diagnostic;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "DPS registrar state probe failed FN={FiscalNumber}", fiscalNumber);
            return "Стан ПРРО додатково прочитати не вдалося.";
        }
    }

    /// <summary>
    /// Splits [from, to] into windows that each stay inside one Kyiv calendar month. Example in
    /// Kyiv time: 15 Jan 10:00 to 10 Mar 12:00 gives 15 Jan 10:00–31 Jan 23:59:59, then 1 Feb
    /// 00:00–last day of Feb 23:59:59, then 1 Mar 00:00–10 Mar 12:00. When from equals to, the
    /// result is one zero-length window. When from is after to, it throws.
    /// </summary>
    public static IReadOnlyList<(DateTimeOffset StartUtc, DateTimeOffset EndUtc)> SplitPeriod(
        DateTimeOffset from, DateTimeOffset to)
    {
        if (from > to)
        {
            throw new ArgumentOutOfRangeException(nameof(from), "Початок періоду має передувати завершенню.");
        }

        var zone = KyivTimeZone();
        // Both ends are converted to Kyiv offsets, so month boundaries follow Kyiv months rather
        // than UTC or the machine's zone.
        var currentStart = TimeZoneInfo.ConvertTime(from, zone);
        var end = TimeZoneInfo.ConvertTime(to, zone);
        var result = new List<(DateTimeOffset, DateTimeOffset)>();
        while (currentStart <= end)
        {
            var monthEnd = new DateTime(
                currentStart.Year,
                currentStart.Month,
                DateTime.DaysInMonth(currentStart.Year, currentStart.Month),
                23,
                59,
                59);
            var offsetWindowEnd = ToKyivOffset(monthEnd, zone);
            // The last window is clamped to the requested end instead of running to the month's
            // end.
            result.Add((currentStart, offsetWindowEnd < end ? offsetWindowEnd : end));
            // The loop stops once a month end reaches or passes the end, so the window count
            // equals the number of Kyiv months touched.
            if (offsetWindowEnd >= end)
            {
                break;
            }

            // The next window starts at midnight on the first of the following month. AddMonths
            // carries December into January of the next year.
            var nextStart = new DateTime(currentStart.Year, currentStart.Month, 1).AddMonths(1);
            currentStart = ToKyivOffset(nextStart, zone);
        }

        return result;
    }

    /// <summary>
    /// Treats a wall-clock time as Kyiv local and returns it with the offset in effect at that
    /// instant. For example, 31 Jan 23:59:59 gets +02:00 and 31 Jul 23:59:59 gets +03:00 under
    /// daylight time.
    /// </summary>
    private static DateTimeOffset ToKyivOffset(DateTime localTime, TimeZoneInfo zone)
    {
        var utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified), zone);
        // The offset is looked up for this specific UTC instant, not taken as a fixed value.
        return new DateTimeOffset(utc).ToOffset(zone.GetUtcOffset(new DateTimeOffset(utc, TimeSpan.Zero)));
    }

    /// <summary>
    /// Serialized per register and shift, so two overlapping imports of one shift do not download
    /// and insert the same documents concurrently. Different shifts proceed in parallel, limited
    /// only by the DPS gate. The lock is released in finally on every path, including failures.
    /// </summary>
    public async Task<HistoryImportResult> ImportShiftAsync(
        string companyId,
        string fiscalNumber,
        string dpsShiftId,
        CancellationToken cancellationToken)
    {
        var registrar = RequireOpenRegister(companyId, fiscalNumber);
        var importLock = ImportLocks.GetOrAdd(
            registrar.Id + ":" + dpsShiftId,
            _ => new SemaphoreSlim(1, 1));
        await importLock.WaitAsync(cancellationToken);
        try
        {
            var shifts = _store.ListRegisterShifts(_fiscal.OwnerId, companyId, fiscalNumber, null, null);
            // The argument may be either the stored ShiftId or OpenShiftFiscalNum, matching the
            // key chosen in FetchShiftsAsync. A shift missing from the store yields 404, so a
            // fetch covering it must have run first.
            var shift = shifts.FirstOrDefault(item => item.DpsShiftId == dpsShiftId || item.OpenShiftFiscalNumber == dpsShiftId)
                        ?? throw new FiscalRequestException(404, "Зміну ДПС не знайдено.");
            JsonNode response;
            try
            {
                response = await DpsAsync(
                    registrar.Id,
                    () => _fiscal.DocumentsAsync(
                        companyId,
                        fiscalNumber,
                        shift.DpsShiftId,
                        shift.OpenShiftFiscalNumber,
                        cancellationToken),
                    cancellationToken);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "DPS Documents failed Company={CompanyId} FN={FiscalNumber} ShiftId={ShiftId} OpenShiftFiscalNum={OpenShiftFiscalNum}",
                    companyId,
                    fiscalNumber,
                    shift.DpsShiftId,
                    shift.OpenShiftFiscalNumber);
                throw;
            }

            // A response with no Documents array throws InvalidDataException. A null element
            // throws when ToList enumerates it.
            var items = ReadArray(response, "Documents").ToList();
            // Builds a per-class count such as "Check=40, ZRep=1". Items without DocClass are
            // counted under a placeholder key.
            var byClass = string.Join(", ", items
                .GroupBy(item => ReadString(item, "DocClass") ?? "невідомо")
                .Select(group => $"{group.Key}={group.Count()}"));
            var diagnostic = items.Count == 0
                ? $"Зміна {dpsShiftId}: документів 0. {FiscalService.DescribeDpsPayload(response, "Documents")}. " +
                  $"ShiftId={shift.DpsShiftId ?? "—"}, OpenShiftFiscalNum={shift.OpenShiftFiscalNumber ?? "—"}."
                : $"Зміна {dpsShiftId}: документів {items.Count} ({byClass}).";
            _logger.LogInformation(
                "DPS history documents Company={CompanyId} FN={FiscalNumber} ShiftId={ShiftId} OpenShiftFiscalNum={OpenShiftFiscalNum} Count={Count} Diagnostic={Diagnostic}",
                companyId,
                fiscalNumber,
                shift.DpsShiftId,
                shift.OpenShiftFiscalNumber,
                items.Count,
                diagnostic);
            var imported = 0;
            var skipped = 0;
            var failed = new ConcurrentQueue<string>();

            // A document without NumFiscal can be neither downloaded nor deduplicated, so it is
            // counted as skipped.
            var pending = new List<(JsonNode Item, string Number)>();
            foreach (var item in items)
            {
                var number = ReadString(item, "NumFiscal");
                if (string.IsNullOrWhiteSpace(number))
                {
                    skipped++;
                    continue;
                }

                pending.Add((item, number));
            }

            // One store query checks all candidate numbers for this register. Documents saved by
            // earlier imports are then skipped without being downloaded again.
            var existingNumbers = _store.FindExistingHistoryDocumentNumbers(
                registrar.Id,
                pending.Select(entry => entry.Number).ToList());

            var downloadQueue = new List<(JsonNode Item, string Number)>();
            foreach (var entry in pending)
            {
                if (existingNumbers.Contains(entry.Number))
                {
                    skipped++;
                    continue;
                }

                downloadQueue.Add(entry);
            }

            // These counters are updated with Interlocked, and failures are collected in a
            // ConcurrentQueue, because the download body runs on several threads at once.
            var importedCount = 0;
            var duplicateCount = 0;
            await Parallel.ForEachAsync(
                downloadQueue,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = DpsHistoryConcurrency,
                    CancellationToken = cancellationToken
                },
                async (entry, token) =>
                {
                    var (item, number) = entry;
                    // A document with no DocClass is treated as a check. It is downloaded with
                    // GetCheckAsync and stored with class "Check".
                    var docClass = ReadString(item, "DocClass") ?? "Check";
                    try
                    {
                        var isZReport = docClass.Equals("ZRep", StringComparison.OrdinalIgnoreCase);
                        var xml = await DpsAsync(
                            registrar.Id,
                            () => isZReport
                                ? _fiscal.GetZReportAsync(companyId, fiscalNumber, number, token)
                                : _fiscal.GetCheckAsync(companyId, fiscalNumber, number, token),
                            token);
                        // A missing body counts as a failure, not a skip.
                        if (xml is null)
                        {
                            _logger.LogWarning(
                                "DPS document body missing FN={FiscalNumber} Number={Number} Class={DocClass}",
                                fiscalNumber,
                                number,
                                docClass);
                            failed.Enqueue(number + ": ДПС не повернула документ.");
                            return;
                        }

                        // Document time comes from the XML date first, then the listing's
                        // DocDateTime, then the shift's stored open time. If the stored open time
                        // cannot be parsed, the last fallback throws FormatException, which is
                        // caught below as a per-document failure.
                        var documentTime = ParseXmlDate(xml)
                                           ?? ReadDateTime(item, "DocDateTime")
                                           ?? DateTimeOffset.Parse(shift.OpenedAtUtc, CultureInfo.InvariantCulture);
                        // SUM may be missing or unparsable, in which case the amount is stored as
                        // null.
                        var amount = ParseXmlDecimal(xml, "SUM");
                        var checkType = ReadString(item, "CheckDocType");
                        var checkSubtype = ReadString(item, "CheckDocSubType");
                        // Z-reports are always typed "zrep", and other documents are typed through
                        // MapDocumentType. A number containing a dot is also stored in the
                        // offline-number field. A false result counts as a duplicate and is folded
                        // into skipped below.
                        var inserted = _store.SaveImportedHistoryDocument(new HistoryDocumentInsert(
                            Guid.NewGuid().ToString("N"),
                            companyId,
                            registrar.Id,
                            shift.Id,
                            dpsShiftId,
                            isZReport ? "zrep" : MapDocumentType(checkType, checkSubtype),
                            docClass,
                            checkType,
                            checkSubtype,
                            number,
                            IsOfflineFiscalNumber(number) ? number : null,
                            documentTime.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                            amount,
                            DpsFiscalProtocol.Sha256Hex(xml),
                            xml));
                        if (inserted)
                        {
                            Interlocked.Increment(ref importedCount);
                        }
                        else
                        {
                            Interlocked.Increment(ref duplicateCount);
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception exception) when (
                        exception is DpsTransportException or DpsRejectedException or UapkiException or UapkiUnavailableException or IssuerDiscoveryException
                            or InvalidDataException or JsonException or XmlException or FormatException)
                    {
                        _logger.LogWarning(
                            exception,
                            "DPS document import failed FN={FiscalNumber} Number={Number} Class={DocClass}",
                            fiscalNumber,
                            number,
                            docClass);
                        failed.Enqueue(number + ": " + exception.Message);
                    }
                });

            // Skipped totals documents without a number, documents already stored, and inserts
            // reported as duplicates.
            imported = importedCount;
            skipped += duplicateCount;

            var failures = failed.ToList();
            _logger.LogInformation(
                "DPS history import finished FN={FiscalNumber} ShiftId={ShiftId} Imported={Imported} Skipped={Skipped} Failed={Failed}",
                fiscalNumber,
                dpsShiftId,
                imported,
                skipped,
                failures.Count);
            // items.Count is everything DPS listed. When the loop completes, imported + skipped +
            // failures.Count equals it, because every item takes exactly one of those paths.
            return new HistoryImportResult(imported, skipped, failures, items.Count, diagnostic);
        }
        finally
        {
            importLock.Release();
        }
    }

    /// <summary>
    /// Offset paging via skip and take. The register is checked for existence and open state before
    /// the store is queried.
    /// </summary>
    public IReadOnlyList<HistoryDocumentRecord> ListDocuments(
        string companyId,
        string fiscalNumber,
        DateTimeOffset? from,
        DateTimeOffset? to,
        string? kind,
        int skip,
        int take)
    {
        RequireOpenRegister(companyId, fiscalNumber);
        return _store.ListRegisterDocuments(_fiscal.OwnerId, companyId, fiscalNumber, from, to, kind, skip, take);
    }

    /// <summary>
    /// Searches only documents from the 14 days before the current instant, which is UTC now unless
    /// the caller passes a fixed time. That same instant is handed to the finder.
    /// </summary>
    public FiscalRefundOriginMatch FindRefundOrigin(
        string companyId,
        string fiscalNumber,
        IReadOnlyList<FiscalRefundOriginItem> items,
        DateTimeOffset? now = null)
    {
        RequireOpenRegister(companyId, fiscalNumber);
        var current = (now ?? DateTimeOffset.UtcNow).ToUniversalTime();
        var documents = _store.ListRefundOriginDocuments(_fiscal.OwnerId, companyId, fiscalNumber, current.AddDays(-14), current);
        return FiscalRefundOriginFinder.Find(documents, items, current);
    }

    /// <summary>
    /// The filters and the cursor pair afterDate/afterId are passed straight to the store.
    /// includeCount lets a caller skip the total count.
    /// </summary>
    public HistoryPage<HistoryDocumentRecord> ListDocumentsPage(
        string companyId,
        string fiscalNumber,
        DateTimeOffset? from,
        DateTimeOffset? to,
        string? kind,
        string? documentType,
        string? fiscalNumberPrefix,
        DateTimeOffset? afterDate,
        string? afterId,
        int take,
        bool includeCount = true)
    {
        RequireOpenRegister(companyId, fiscalNumber);
        return _store.ListRegisterDocumentsPage(
            _fiscal.OwnerId, companyId, fiscalNumber, from, to, kind, documentType, fiscalNumberPrefix,
            afterDate, afterId, take, includeCount);
    }

    /// <summary>
    /// Unpaged shift list for the period. The store treats null bounds as open, as ImportShiftAsync
    /// relies on when it passes null for both.
    /// </summary>
    public IReadOnlyList<HistoryShiftRecord> ListShifts(
        string companyId, string fiscalNumber, DateTimeOffset? from, DateTimeOffset? to)
    {
        RequireOpenRegister(companyId, fiscalNumber);
        return _store.ListRegisterShifts(_fiscal.OwnerId, companyId, fiscalNumber, from, to);
    }

    /// <summary>
    /// Paged counterpart of ListShifts, with a fiscal-number prefix filter and a cursor.
    /// </summary>
    public HistoryPage<HistoryShiftRecord> ListShiftsPage(
        string companyId,
        string fiscalNumber,
        DateTimeOffset? from,
        DateTimeOffset? to,
        string? fiscalNumberPrefix,
        DateTimeOffset? afterDate,
        string? afterId,
        int take,
        bool includeCount)
    {
        RequireOpenRegister(companyId, fiscalNumber);
        return _store.ListRegisterShiftsPage(
            _fiscal.OwnerId, companyId, fiscalNumber, from, to,
            fiscalNumberPrefix, afterDate, afterId, take, includeCount);
    }

    /// <summary>
    /// Unlike the list methods, this does not check whether the register is open. Non-Z-report
    /// content comes back as stored. A Z-report is enriched with the shift's opening cash balance
    /// and last receipt.
    /// </summary>
    public HistoryDocumentContent? GetDocument(string companyId, string documentId)
    {
        var content = _store.GetHistoryDocument(_fiscal.OwnerId, companyId, documentId);
        // When nothing is stored, content?.Document.DocumentType is null and differs from "zrep",
        // so null is returned. A Z-report without a register id or with an unparsable shift open
        // time is also returned unenriched.
        if (content?.Document.DocumentType != "zrep" ||
            string.IsNullOrWhiteSpace(content.FiscalRegisterId) ||
            !DateTimeOffset.TryParse(content.ShiftOpenedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var shiftOpenedAt))
        {
            return content;
        }

        try
        {
            var openingCash = _store.GetOrCreateShiftOpeningCashBalance(content.FiscalRegisterId, shiftOpenedAt);
            // An unparsable report date falls back to the current time, so the last-receipt search
            // then runs up to now.
            var reportDate = DateTimeOffset.TryParse(content.Document.DocumentDateUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedReportDate)
                ? parsedReportDate
                : DateTimeOffset.UtcNow;
            var lastReceipt = _store.GetLastShiftReceipt(content.FiscalRegisterId, shiftOpenedAt, reportDate);
            return content with { OpeningCashBalance = openingCash, LastReceipt = lastReceipt };
        }
        catch (InvalidDataException exception)
        {
            _logger.LogWarning(exception, "Unable to calculate the opening cash balance for a Z report. DocumentId={DocumentId}", documentId);
            throw new FiscalRequestException(409, "Не вдалося розрахувати залишок готівки з попередньої зміни для перегляду Z-звіту.");
        }
    }

    /// <summary>
    /// Makes up to seven attempts. The delay after attempt n is min(n×700, 4000) ms plus 0–299 ms
    /// of random jitter, giving bases of 700, 1400, 2100, 2800, 3500 and 4000 ms, or 14.5 s in all
    /// before the seventh attempt. A busy error on that seventh attempt propagates. A cancelled
    /// delay throws OperationCanceledException.
    /// </summary>
    private static async Task<T> RetryWhenDpsBusyAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
    {
        const int maxAttempts = 7;
        for (var attempt = 1;; attempt++)
        {
            try
            {
                return await action();
            }
            catch (DpsRejectedException exception) when (
                exception.ErrorCode == DpsBusyErrorCode && attempt < maxAttempts)
            {
                var delay = TimeSpan.FromMilliseconds(
                    Math.Min(attempt * 700, 4000) + Random.Shared.Next(300));
                await Task.Delay(delay, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Fails with 404 when the fiscal number is not found for the company, and with 400 when the
    /// register is closed.
    /// </summary>
    private FiscalRegistrarRecord RequireOpenRegister(string companyId, string fiscalNumber)
    {
        var registrar = _fiscal.FindRegistrar(companyId, fiscalNumber)
                        ?? throw new FiscalRequestException(404, "ФН не належить компанії.");
        if (registrar.Closed)
        {
            throw new FiscalRequestException(400, "Історію можна переглядати лише для відкритих ФН.");
        }
        return registrar;
    }

    /// <summary>
    /// Accepts either a bare JSON array or an object carrying the named array under a key matched
    /// case-insensitively. A null node yields an empty sequence. A missing or non-array property
    /// throws. Null elements are checked lazily, as the sequence is enumerated.
    /// </summary>
    private static IEnumerable<JsonNode> ReadArray(JsonNode? node, string name)
    {
        if (node is null)
        {
            return Array.Empty<JsonNode>();
        }

        var array = node as JsonArray
                    ?? GetIgnoreCase(node, name) as JsonArray
                    ?? throw new InvalidDataException("Відповідь ДПС не містить масив " + name + ".");

        return array.Select(item => item ?? throw new InvalidDataException("Відповідь ДПС містить порожній елемент у " + name + "."));
    }

    /// <summary>
    /// Returns the first key that matches case-insensitively. A node that is not an object yields
    /// null.
    /// </summary>
    private static JsonNode? GetIgnoreCase(JsonNode node, string name) =>
        node is JsonObject jsonObject
            ? jsonObject.FirstOrDefault(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value
            : null;

    /// <summary>
    /// A JSON number is read directly. Otherwise the text is parsed as an integer: "42" gives 42,
    /// while "4.2" or a missing key gives null.
    /// </summary>
    private static long? ReadLong(JsonNode? node, string name)
    {
        if (node is not JsonObject jsonObject)
        {
            return null;
        }

        var value = jsonObject
            .FirstOrDefault(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Value;
        if (value is null)
        {
            return null;
        }

        if (value is JsonValue jsonValue && jsonValue.TryGetValue<long>(out var numeric))
        {
            return numeric;
        }

        return long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out numeric)
            ? numeric
            : null;
    }

    /// <summary>
    /// JsonNode.ToString returns a string value without quotes, the digits of a number, and JSON
    /// text for an object or array.
    /// </summary>
    private static string? ReadString(JsonNode node, string name)
    {
        return GetIgnoreCase(node, name)?.ToString();
    }

    /// <summary>
    /// "true" or "False" parse as booleans. Any other text is true only when it is exactly "1", and
    /// a missing value is false.
    /// </summary>
    private static bool ReadBool(JsonNode node, string name)
    {
        var text = ReadString(node, name);
        return bool.TryParse(text, out var value) ? value : text == "1";
    }

    /// <summary>
    /// Always returns a UTC-offset value. Text with a zone marker is converted from the parsed
    /// instant. Text without one is read as Kyiv wall time, so "2024-03-01T10:00:00" becomes 08:00
    /// UTC.
    /// </summary>
    private static DateTimeOffset? ReadDateTime(JsonNode node, string name)
    {
        var text = ReadString(node, name);
        if (string.IsNullOrWhiteSpace(text) ||
            !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var value))
        {
            return null;
        }

        if (value.Kind == DateTimeKind.Utc)
        {
            return new DateTimeOffset(value);
        }

        return value.Kind == DateTimeKind.Local
            ? new DateTimeOffset(value).ToUniversalTime()
            : new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), KyivTimeZone()));
    }

    /// <summary>
    /// Uses the first DOCDATETIME or ORDERDATE element in document order, in any namespace.
    /// Malformed XML throws XmlException, which the import loop records as a failure.
    /// </summary>
    private static DateTimeOffset? ParseXmlDate(byte[] xml)
    {
        var document = ReadXml(xml);
        var dateElement = document.DescendantsAndSelf()
            .FirstOrDefault(element =>
                element.Name.LocalName.Equals("DOCDATETIME", StringComparison.OrdinalIgnoreCase) ||
                element.Name.LocalName.Equals("ORDERDATE", StringComparison.OrdinalIgnoreCase));
        return ParseDateText(dateElement?.Value);
    }

    /// <summary>
    /// Reads SUM under CHECKTOTAL first, then the first matching element anywhere. Parsing tries
    /// invariant culture (without group separators) first and then uk-UA, so "12,50" is read as
    /// 12.50. An unparsable value returns null.
    /// </summary>
    private static decimal? ParseXmlDecimal(byte[] xml, string elementName)
    {
        var document = ReadXml(xml);
        var checkTotal = document.DescendantsAndSelf()
            .FirstOrDefault(element => element.Name.LocalName.Equals("CHECKTOTAL", StringComparison.OrdinalIgnoreCase));
        // CHECKTOTAL may sit anywhere in the document, but SUM must be its direct child before the
        // whole-document fallback is used.
        var value = (checkTotal?.Elements()
                .FirstOrDefault(element => element.Name.LocalName.Equals(elementName, StringComparison.OrdinalIgnoreCase))?.Value)
                    ?? document.DescendantsAndSelf()
                        .FirstOrDefault(element => element.Name.LocalName.Equals(elementName, StringComparison.OrdinalIgnoreCase))?.Value;
        // When the element is missing, the value is null, both parses fail, and the result is
        // null.
        if (!decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var result))
        {
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.GetCultureInfo("uk-UA"), out result)
                ? result
                : null;
        }

        return result;
    }

    /// <summary>
    /// With DTD processing prohibited and no resolver, any DOCTYPE makes loading throw XmlException
    /// instead of expanding entities.
    /// </summary>
    private static XElement ReadXml(byte[] xml)
    {
        using var stream = new MemoryStream(xml);
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader).Root ?? throw new InvalidDataException("XML документа не містить кореневого елемента.");
    }

    /// <summary>
    /// Same rules as ReadDateTime: text without a zone marker is Kyiv wall time, and the result is
    /// always at offset zero.
    /// </summary>
    private static DateTimeOffset? ParseDateText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
        {
            return null;
        }

        if (parsed.Kind == DateTimeKind.Utc)
        {
            return new DateTimeOffset(parsed);
        }

        return parsed.Kind == DateTimeKind.Local
            ? new DateTimeOffset(parsed).ToUniversalTime()
            : new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified), KyivTimeZone()));
    }

    /// <summary>
    /// Tries the Windows zone id first, then the IANA id. If neither exists,
    /// TimeZoneNotFoundException propagates.
    /// </summary>
    private static TimeZoneInfo KyivTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("FLE Standard Time");
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Europe/Kyiv");
        }
    }

    /// <summary>
    /// A dot in the fiscal number marks it as an offline number, which is then stored separately as
    /// well.
    /// </summary>
    private static bool IsOfflineFiscalNumber(string number) =>
        number.Contains('.', StringComparison.Ordinal);

    /// <summary>
    /// Joins type and subtype, strips hyphens and lowercases the result, then returns the first
    /// keyword match in the order checked. For example, "Check" plus "Return-Check" becomes
    /// "checkreturncheck", which maps to refund. Nulls on both sides give an empty string, which
    /// maps to sale.
    /// </summary>
    private static string MapDocumentType(string? docType, string? subtype)
    {
        var value = (docType + subtype).Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
        if (value.Contains("return", StringComparison.Ordinal) || value.Contains("refund", StringComparison.Ordinal))
        {
            return "refund";
        }
        if (value.Contains("deposit", StringComparison.Ordinal))
        {
            return "cash-in";
        }
        if (value.Contains("issue", StringComparison.Ordinal))
        {
            return "cash-out";
        }
        if (value.Contains("storno", StringComparison.Ordinal))
        {
            return "storno";
        }
        if (value.Contains("withdrawal", StringComparison.Ordinal))
        {
            return "cash-withdrawal";
        }
        if (value.Contains("open", StringComparison.Ordinal))
        {
            return "open-shift";
        }
        if (value.Contains("close", StringComparison.Ordinal))
        {
            return "close-shift";
        }
        if (value.Contains("offlinebegin", StringComparison.Ordinal))
        {
            return "offline-begin";
        }
        if (value.Contains("offlineend", StringComparison.Ordinal))
        {
            return "offline-end";
        }
        return "sale";
    }
}
