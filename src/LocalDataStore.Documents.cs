/*
 * Stores one register's fiscal documents in SQLite and answers the queries made while sending,
 * closing shifts and building reports, together with company certificate lookups and the
 * integration outbox. SaveFiscalDocument inserts a row and, in the same transaction, clears cached
 * opening cash for later shifts. Pending signed rows are read in local-number order by
 * GetPendingDocuments, then moved to 'acknowledged' by MarkDocumentsAcknowledged or settled from
 * 'uncertain' by ResolveUncertainDocument. Report lookups count only the CountedDeliveryStatuses
 * rows. Outbox events move from queued to delivered or failed, and each mark call counts one
 * attempt. Every method opens and disposes its own connection through Open.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Local fiscal documents of one register: the delivery queue and the lookups the fiscal service
/// makes while sending, closing shifts and building reports.
/// </summary>
public sealed partial class LocalDataStore
{
    // Documents that count for cash, reports and receipts; 'uncertain', 'unregistered' and
    // 'revoked' ones do not.
    private const string CountedDeliveryStatuses = "('acknowledged', 'pending', 'imported')";

    /// <summary>
    /// Converts to UTC before formatting, so one instant given at a +02:00 offset and at +00:00
    /// gives the same round-trip text for comparisons.
    /// </summary>
    private static string Utc(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null bound becomes DBNull.Value, which binds SQL NULL; the "$x IS NULL" filters in the
    /// history queries read that as "no bound".
    /// </summary>
    private static object Utc(DateTimeOffset? value) => value is { } set ? Utc(set) : DBNull.Value;

    /// <summary>
    /// Returns null for SQL NULL instead of letting GetString throw on it.
    /// </summary>
    private static string? ReadText(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// Only a string is parsed; DBNull (for example MAX over no rows) or unparsable text gives
    /// null. AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal returns
    /// the result at offset zero.
    /// </summary>
    private static DateTimeOffset? ParseUtc(object? value) =>
        value is string text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// The insert and the cache invalidation share one transaction, so either both take effect or
    /// neither does.
    /// </summary>
    public void SaveFiscalDocument(FiscalDocumentInsert document)
    {
        // Without a document date the creation time stands in; the same value is stored as
        // doc_date_utc and is the point from which cached balances are invalidated.
        var documentDate = document.DocumentDateUtc ?? document.CreatedAtUtc;
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires a command on a connection with an open transaction to
            // be enlisted in it, or execution throws.
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO fiscal_documents(
    id, company_id, fiscal_register_id, shift_id, document_type, payload, payload_sha256,
    previous_document_hash, delivery_status, fiscal_number, created_at_utc, acknowledged_at_utc,
    local_number, offline_sequence, offline_fiscal_number, signed_payload, participates_in_hash,
    doc_class, check_doc_type, check_doc_subtype, doc_date_utc, total_sum)
VALUES(
    $id, $company_id, $register_id, $shift_id, $type, $payload, $sha, $previous_hash, $status, $fiscal,
    $created, $acknowledged, $local_number, $offline_sequence, $offline_fiscal, $signed, $in_hash,
    $class, $check_type, $check_subtype, $doc_date, $sum);
""";
            command.Parameters.AddWithValue("$id", document.Id);
            command.Parameters.AddWithValue("$company_id", document.CompanyId);
            command.Parameters.AddWithValue("$register_id", document.RegistrarId);
            // The (object?) cast lets ?? fall back to DBNull.Value, so an absent value is stored
            // as SQL NULL; the other nullable columns below follow the same pattern.
            command.Parameters.AddWithValue("$shift_id", (object?)document.ShiftId ?? DBNull.Value);
            command.Parameters.AddWithValue("$type", document.DocumentType);
            command.Parameters.AddWithValue("$payload", document.Payload);
            command.Parameters.AddWithValue("$sha", document.PayloadSha256);
            command.Parameters.AddWithValue("$previous_hash", (object?)document.PreviousHash ?? DBNull.Value);
            command.Parameters.AddWithValue("$status", document.DeliveryStatus);
            command.Parameters.AddWithValue("$fiscal", (object?)document.FiscalNumber ?? DBNull.Value);
            command.Parameters.AddWithValue("$created", document.CreatedAtUtc);
            command.Parameters.AddWithValue("$acknowledged", (object?)document.AcknowledgedAtUtc ?? DBNull.Value);
            command.Parameters.AddWithValue("$local_number", (object?)document.LocalNumber ?? DBNull.Value);
            command.Parameters.AddWithValue("$offline_sequence", (object?)document.OfflineSequence ?? DBNull.Value);
            command.Parameters.AddWithValue("$offline_fiscal", (object?)document.OfflineFiscalNumber ?? DBNull.Value);
            // The signed payload is bound explicitly as a blob; a null one is stored as NULL,
            // which keeps the row out of GetPendingDocuments because that query requires
            // signed_payload IS NOT NULL.
            command.Parameters.Add("$signed", SqliteType.Blob).Value = (object?)document.SignedPayload ?? DBNull.Value;
            // Stored as integer 1 or 0.
            command.Parameters.AddWithValue("$in_hash", document.ParticipatesInHash ? 1 : 0);
            command.Parameters.AddWithValue("$class", (object?)document.DocumentClass ?? DBNull.Value);
            command.Parameters.AddWithValue("$check_type", (object?)document.CheckDocumentType ?? DBNull.Value);
            command.Parameters.AddWithValue("$check_subtype", (object?)document.CheckDocumentSubtype ?? DBNull.Value);
            command.Parameters.AddWithValue("$doc_date", documentDate);
            // The total is stored as invariant text, so 12.50m becomes "12.50" whatever the
            // machine culture is; the history lists read this column back as text.
            command.Parameters.AddWithValue("$sum", (object?)document.TotalSum?.ToString(CultureInfo.InvariantCulture) ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
        // A new document can change the opening cash of later shifts, as with imported history.
        InvalidateShiftOpeningCashBalanceCache(connection, transaction, document.RegistrarId, documentDate);
        // If the insert or the invalidation throws, Commit is never reached, and disposing the
        // uncommitted transaction rolls the insert back.
        transaction.Commit();
    }

    /// <summary>
    /// Signed documents waiting for delivery, in local-number order (the orchestration relies on it).
    /// </summary>
    public IReadOnlyList<PendingFiscalDocument> GetPendingDocuments(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // created_at_utc breaks ties between equal local numbers; SQLite sorts NULL first in
        // ascending order, so rows without a local number come before numbered ones.
        command.CommandText = """
SELECT id, signed_payload, document_type, local_number, offline_fiscal_number
FROM fiscal_documents
WHERE fiscal_register_id = $id AND delivery_status = 'pending' AND signed_payload IS NOT NULL
ORDER BY local_number, created_at_utc;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        using var reader = command.ExecuteReader();
        var result = new List<PendingFiscalDocument>();
        // The WHERE clause excludes NULL signed payloads, so the byte[] cast below does not meet
        // DBNull.
        while (reader.Read())
            result.Add(new PendingFiscalDocument(
                reader.GetString(0),
                (byte[])reader[1],
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetInt64(3),
                ReadText(reader, 4)));
        return result;
    }

    /// <summary>
    /// True when at least one pending or uncertain row exists; LIMIT 1 stops at the first one.
    /// </summary>
    public bool HasUndeliveredDocuments(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT 1 FROM fiscal_documents
WHERE fiscal_register_id = $id AND delivery_status IN ('pending', 'uncertain')
LIMIT 1;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        // ExecuteScalar returns null when the query yields no row, which means nothing is
        // undelivered.
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// True when a document DPS has not confirmed holds this local number or a later one, so the
    /// number may already be taken at DPS.
    /// </summary>
    public bool HasUncertainDocumentFrom(string registrarId, long localNumber)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Example: with an uncertain document at local number 41, asking about 40 or 41 gives true
        // and asking about 42 gives false. Rows with a NULL local number never satisfy the
        // comparison.
        command.CommandText = """
SELECT 1 FROM fiscal_documents
WHERE fiscal_register_id = $id AND delivery_status = 'uncertain' AND local_number >= $local_number
LIMIT 1;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$local_number", localNumber);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Lists only uncertain documents that carry a local number, in ascending local-number order.
    /// </summary>
    public IReadOnlyList<UncertainFiscalDocument> GetUncertainDocuments(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, document_type, local_number, doc_class, check_doc_type
FROM fiscal_documents
WHERE fiscal_register_id = $id AND delivery_status = 'uncertain' AND local_number IS NOT NULL
ORDER BY local_number;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        using var reader = command.ExecuteReader();
        var result = new List<UncertainFiscalDocument>();
        while (reader.Read())
            result.Add(new UncertainFiscalDocument(
                reader.GetString(0), reader.GetString(1), reader.GetInt64(2), ReadText(reader, 3)!, ReadText(reader, 4)!));
        return result;
    }

    /// <summary>
    /// Settles an uncertain document as 'unregistered', 'acknowledged' or 'revoked'. A fiscal
    /// number from DPS replaces the stored one.
    /// </summary>
    public void ResolveUncertainDocument(string documentId, string deliveryStatus, string? fiscalNumber)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Matching only 'uncertain' rows turns a repeated or late call into a no-op, so a settled
        // document is not overwritten. COALESCE keeps the stored fiscal number when null is
        // passed, and the acknowledgement time is set only for the 'acknowledged' status.
        command.CommandText = """
UPDATE fiscal_documents
SET delivery_status = $status,
    fiscal_number = COALESCE($fiscal, fiscal_number),
    acknowledged_at_utc = CASE WHEN $status = 'acknowledged' THEN $now ELSE acknowledged_at_utc END
WHERE id = $id AND delivery_status = 'uncertain';
""";
        command.Parameters.AddWithValue("$id", documentId);
        command.Parameters.AddWithValue("$status", deliveryStatus);
        command.Parameters.AddWithValue("$fiscal", (object?)fiscalNumber ?? DBNull.Value);
        // The current UTC time as round-trip text; it is written only when the new status is
        // 'acknowledged'.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// All updates share one transaction, so the list commits as a whole. Only rows still 'pending'
    /// change, so ids that are unknown, already acknowledged or uncertain are skipped silently.
    /// acknowledgedAtUtc is stored as the text given.
    /// </summary>
    public void MarkDocumentsAcknowledged(IReadOnlyList<string> ids, string acknowledgedAtUtc)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        foreach (var id in ids)
        {
            // A fresh command per id, each enlisted in the shared transaction.
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
UPDATE fiscal_documents
SET delivery_status = 'acknowledged', acknowledged_at_utc = $acknowledged
WHERE id = $id AND delivery_status = 'pending';
""";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$acknowledged", acknowledgedAtUtc);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Null when no row has this id or when its payload is not a blob.
    /// </summary>
    public byte[]? GetDocumentPayload(string documentId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM fiscal_documents WHERE id = $id;";
        command.Parameters.AddWithValue("$id", documentId);
        return command.ExecuteScalar() as byte[];
    }

    /// <summary>
    /// Swaps the payload, signature and hash together, but only while the document is still
    /// pending.
    /// </summary>
    public void ReplacePendingDocumentPayload(string documentId, byte[] payload, byte[] signedPayload, string payloadSha256)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE fiscal_documents
SET payload = $payload, signed_payload = $signed, payload_sha256 = $sha
WHERE id = $id AND delivery_status = 'pending';
""";
        command.Parameters.AddWithValue("$id", documentId);
        command.Parameters.AddWithValue("$payload", payload);
        command.Parameters.AddWithValue("$signed", signedPayload);
        command.Parameters.AddWithValue("$sha", payloadSha256);
        // Zero affected rows means the document is missing or has already left 'pending' (for
        // example it was acknowledged meanwhile), so the caller gets an InvalidOperationException
        // instead of a silent no-op.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Документ для заміни вже не очікує відправлення.");
    }

    /// <summary>
    /// The newest local document under this fiscal number or offline fiscal number.
    /// </summary>
    public FiscalDocumentCopy? FindDocument(string registrarId, string fiscalNumber)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The number is matched against both the DPS and the offline fiscal number; when several
        // rows carry it, the most recently created one wins.
        command.CommandText = """
SELECT document_type, payload, fiscal_number, offline_fiscal_number, created_at_utc, delivery_status
FROM fiscal_documents
WHERE fiscal_register_id = $id AND (fiscal_number = $fiscal OR offline_fiscal_number = $fiscal)
ORDER BY created_at_utc DESC
LIMIT 1;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$fiscal", fiscalNumber);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new FiscalDocumentCopy(reader.GetString(0), (byte[])reader[1], ReadText(reader, 2)!, ReadText(reader, 3)!, reader.GetString(4), reader.GetString(5))
            : null;
    }

    /// <summary>
    /// The latest shift opening this register knows: its newest open-shift document or the newest
    /// shift in the history, whichever is later.
    /// </summary>
    public DateTimeOffset? GetLatestShiftOpeningTime(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // UNION ALL pools both sources into one column, and MAX over it yields a single row that
        // is NULL when both are empty; ParseUtc then turns that into null.
        command.CommandText = $"""
SELECT MAX(opened) FROM (
    SELECT doc_date_utc AS opened FROM fiscal_documents
    WHERE fiscal_register_id = $id AND document_type = 'open-shift' AND delivery_status IN {CountedDeliveryStatuses}
    UNION ALL
    SELECT opened_at_utc FROM shifts WHERE fiscal_register_id = $id);
""";
        command.Parameters.AddWithValue("$id", registrarId);
        return ParseUtc(command.ExecuteScalar());
    }

    /// <summary>
    /// Opening time of the shift the shift history holds as open, or null.
    /// </summary>
    public DateTimeOffset? GetOpenShiftOpeningTime(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // MAX picks the latest opening if several shifts are marked open and is NULL when none is.
        command.CommandText = "SELECT MAX(opened_at_utc) FROM shifts WHERE fiscal_register_id = $id AND state = 'open';";
        command.Parameters.AddWithValue("$id", registrarId);
        return ParseUtc(command.ExecuteScalar());
    }

    public string? GetLatestShiftOpeningFiscalNumber(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // COALESCE prefers the DPS number over the offline one. The newest document by date wins,
        // with local_number breaking ties. No matching row, or a newest row with both numbers
        // NULL, gives null.
        command.CommandText = $"""
SELECT COALESCE(fiscal_number, offline_fiscal_number)
FROM fiscal_documents
WHERE fiscal_register_id = $id AND document_type = 'open-shift' AND delivery_status IN {CountedDeliveryStatuses}
ORDER BY doc_date_utc DESC, local_number DESC
LIMIT 1;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Cash sum and count of the service documents of one type inside the window. A cash-out total
    /// also takes cash withdrawals. A document without a readable total throws InvalidDataException.
    /// </summary>
    public (decimal CashSum, int Count) GetShiftServiceTotals(string registrarId, string documentType, DateTimeOffset openedAt, DateTimeOffset closedAt)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // For 'cash-out' the type test also admits 'cash-withdrawal' rows. Both window ends are
        // inclusive, so a document dated exactly at closedAt is counted.
        command.CommandText = $"""
SELECT payload
FROM fiscal_documents
WHERE fiscal_register_id = $id
  AND (document_type = $type OR ($type = 'cash-out' AND document_type = 'cash-withdrawal'))
  AND delivery_status IN {CountedDeliveryStatuses}
  AND doc_date_utc >= $opened AND doc_date_utc <= $closed;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$type", documentType);
        // The window bounds are bound as UTC round-trip text and compared with the stored
        // doc_date_utc text.
        command.Parameters.AddWithValue("$opened", Utc(openedAt));
        command.Parameters.AddWithValue("$closed", Utc(closedAt));
        using var reader = command.ExecuteReader();
        var sum = 0m;
        var count = 0;
        while (reader.Read())
        {
            // The amount comes from the stored payload through DpsFiscalProtocol.ReadCheckTotal,
            // not from the total_sum column.
            var amount = DpsFiscalProtocol.ReadCheckTotal((byte[])reader[0]);
            // One unreadable or negative amount aborts the whole total instead of skipping that
            // document.
            if (amount is null or < 0)
                throw new InvalidDataException("A local " + documentType + " document has no valid amount.");
            sum += amount.Value;
            count++;
        }
        // Example: documents of 100, 50 and 25.5 give (175.5, 3); an empty window gives (0, 0).
        return (sum, count);
    }

    /// <summary>
    /// The newest receipt (any check but shift, offline and report documents) inside the window.
    /// </summary>
    public FiscalReportLastReceipt? GetLastShiftReceipt(string registrarId, DateTimeOffset openedAt, DateTimeOffset closedAt)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Rows without either fiscal number are skipped; among the rest the newest date wins, then
        // the highest local number.
        command.CommandText = $"""
SELECT COALESCE(fiscal_number, offline_fiscal_number), doc_date_utc
FROM fiscal_documents
WHERE fiscal_register_id = $id
  AND document_type IN ('sale', 'refund', 'storno', 'cash-in', 'cash-out', 'cash-withdrawal')
  AND delivery_status IN {CountedDeliveryStatuses}
  AND COALESCE(fiscal_number, offline_fiscal_number) IS NOT NULL
  AND doc_date_utc >= $opened AND doc_date_utc <= $closed
ORDER BY doc_date_utc DESC, local_number DESC
LIMIT 1;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$opened", Utc(openedAt));
        command.Parameters.AddWithValue("$closed", Utc(closedAt));
        using var reader = command.ExecuteReader();
        // If the newest row's date does not parse, the result is null; no older row is tried.
        if (!reader.Read() || ParseUtc(reader.GetString(1)) is not { } createdAt)
            return null;
        return new FiscalReportLastReceipt(reader.GetString(0), createdAt);
    }

    /// <summary>
    /// The company's newest certificate file, used for company-level commands.
    /// </summary>
    public string? GetCertificateFile(string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Null when the company has no certificate metadata.
        command.CommandText = """
SELECT relative_file_name FROM certificate_metadata
WHERE company_id = $company_id ORDER BY created_at_utc DESC LIMIT 1;
""";
        command.Parameters.AddWithValue("$company_id", companyId);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Fiscal numbers of the active, open registers that sign with this certificate, chosen the way
    /// the registrar query chooses a register's certificate.
    /// </summary>
    public IReadOnlyList<string> GetActiveFiscalNumbersForCertificate(string companyId, string certificateId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // For each active, open register the certificate is the one of a cashier user bound to
        // that register, preferring enabled users and then the newest, and it must belong to the
        // same company. Without such a user the company's newest certificate is used. A register
        // is listed when that choice equals certificateId.
        command.CommandText = """
SELECT r.fiscal_number
FROM fiscal_registers r
WHERE r.company_id = $company_id AND r.is_active = 1 AND r.closed = 0
  AND COALESCE(
      (SELECT m.id
       FROM cashier_users u
       JOIN certificate_metadata m ON m.id = u.certificate_id AND m.company_id = u.company_id
       WHERE u.company_id = r.company_id AND u.fiscal_register_id = r.id
       ORDER BY u.is_enabled DESC, u.created_at_utc DESC LIMIT 1),
      (SELECT m.id FROM certificate_metadata m
       WHERE m.company_id = r.company_id ORDER BY m.created_at_utc DESC LIMIT 1)) = $certificate_id
ORDER BY r.fiscal_number;
""";
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$certificate_id", certificateId);
        using var reader = command.ExecuteReader();
        var result = new List<string>();
        while (reader.Read())
            result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// Queued and needs-attention counts with the latest error; a failed attempt dates from its
    /// retry time.
    /// </summary>
    public BrilelorOutboxSummary GetBrilelorOutboxSummary(string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Three scalar subqueries in a SELECT without FROM always yield exactly one row: counts
        // are 0 when nothing matches and the error is NULL when no undelivered event has one.
        command.CommandText = """
SELECT
    (SELECT COUNT(*) FROM integration_outbox WHERE company_id = $company_id AND status = 'queued'),
    (SELECT COUNT(*) FROM integration_outbox WHERE company_id = $company_id AND status = 'needs-attention'),
    (SELECT last_error FROM integration_outbox
     WHERE company_id = $company_id AND status IN ('queued', 'needs-attention') AND last_error IS NOT NULL
     ORDER BY COALESCE(next_attempt_at_utc, created_at_utc) DESC LIMIT 1);
""";
        command.Parameters.AddWithValue("$company_id", companyId);
        using var reader = command.ExecuteReader();
        // The result of Read is not checked because this query always returns one row.
        reader.Read();
        return new BrilelorOutboxSummary(reader.GetInt32(0), reader.GetInt32(1), ReadText(reader, 2)!);
    }

    /// <summary>
    /// Puts every undelivered event of the company back in the queue for an immediate attempt.
    /// </summary>
    public void RequeueOutboxForCompany(string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Attempts and the last error are reset as well; delivered events are not touched.
        command.CommandText = """
UPDATE integration_outbox
SET status = 'queued', attempts = 0, next_attempt_at_utc = NULL, last_error = NULL
WHERE company_id = $company_id AND status IN ('queued', 'needs-attention');
""";
        command.Parameters.AddWithValue("$company_id", companyId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Queued events of one type whose next attempt is due, oldest first.
    /// </summary>
    public IReadOnlyList<OutboxRecord> GetDueOutboxEvents(string eventType, DateTimeOffset now)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // A NULL next attempt time means the event is due at once. Ordering by created_at_utc and
        // then event_id gives a stable order when creation times are equal.
        command.CommandText = """
SELECT event_id, company_id, event_type, payload_json, attempts
FROM integration_outbox
WHERE event_type = $event_type AND status = 'queued'
  AND (next_attempt_at_utc IS NULL OR next_attempt_at_utc <= $now)
ORDER BY created_at_utc, event_id;
""";
        command.Parameters.AddWithValue("$event_type", eventType);
        // now is bound as UTC text and compared with the stored next-attempt text.
        command.Parameters.AddWithValue("$now", Utc(now));
        using var reader = command.ExecuteReader();
        var result = new List<OutboxRecord>();
        while (reader.Read())
            result.Add(new OutboxRecord(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetInt32(4)));
        return result;
    }

    public void MarkOutboxDelivered(string eventId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The successful attempt is counted too; the update does not check the current status.
        command.CommandText = """
UPDATE integration_outbox
SET status = 'delivered', attempts = attempts + 1, next_attempt_at_utc = NULL, last_error = NULL
WHERE event_id = $event_id;
""";
        command.Parameters.AddWithValue("$event_id", eventId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts a failed attempt; status is 'queued' for a retry at nextAttemptAt or 'needs-attention'.
    /// </summary>
    public void MarkOutboxFailed(string eventId, string status, DateTimeOffset nextAttemptAt, string? error)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The status is written as given, and the next attempt time is always set.
        // GetDueOutboxEvents reads only 'queued' rows, so for 'needs-attention' the time only
        // orders the errors in the outbox summary.
        command.CommandText = """
UPDATE integration_outbox
SET status = $status, attempts = attempts + 1, next_attempt_at_utc = $next, last_error = $error
WHERE event_id = $event_id;
""";
        command.Parameters.AddWithValue("$event_id", eventId);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$next", Utc(nextAttemptAt));
        command.Parameters.AddWithValue("$error", (object?)error ?? DBNull.Value);
        command.ExecuteNonQuery();
    }
}
