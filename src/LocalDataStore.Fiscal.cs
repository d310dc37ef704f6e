/*
 * Stores and queries fiscal documents in SQLite to work out shift cash balances, keep Z-report
 * balances, and maintain pending offline document chains. Each public method opens its own
 * connection through Open(). To get a shift's opening balance, the code first checks the
 * shift_opening_cash_balances cache. On a miss it takes the newest Z-report checkpoint before the
 * shift and replays the documents recorded after it, then caches the result.
 * InvalidateShiftOpeningCashBalanceCache deletes cached entries that a document at a given date
 * could affect. Date filters compare UTC round-trip text, so stored dates must use that same
 * format.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class LocalDataStore
{
    /// <summary>
    /// Returns the counted documents (acknowledged, pending or imported) in the window from
    /// openedAt to closedAt inclusive. It also returns the latest open-shift document at or before
    /// closedAt, even when that document predates openedAt. Example: shift opened 10:00, closed
    /// 18:00, open-shift stamped 09:59: the open-shift is included through the subquery, but a sale
    /// at 09:59 is not.
    /// </summary>
    public IReadOnlyList<BrilelorShiftFiscalDocument> GetShiftCashBalanceDocuments(string registrarId, DateTimeOffset openedAt, DateTimeOffset closedAt)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT document_type, payload, fiscal_number, doc_date_utc
FROM fiscal_documents
WHERE fiscal_register_id = $id
  AND doc_date_utc <= $closed
  AND delivery_status IN ('acknowledged', 'pending', 'imported')
  AND (
      doc_date_utc >= $opened
      OR (document_type = 'open-shift' AND doc_date_utc = (
          SELECT MAX(open_doc.doc_date_utc)
          FROM fiscal_documents open_doc
          WHERE open_doc.fiscal_register_id = $id
            AND open_doc.document_type = 'open-shift'
            AND open_doc.doc_date_utc <= $closed
            AND open_doc.delivery_status IN ('acknowledged', 'pending', 'imported')
      ))
  )
ORDER BY doc_date_utc, local_number;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        // Bounds become UTC round-trip text because the SQL compares them as strings, which orders
        // correctly only against dates stored in the same format.
        command.Parameters.AddWithValue("$opened", openedAt.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$closed", closedAt.ToUniversalTime().ToString("O"));
        using var reader = command.ExecuteReader();
        var result = new List<BrilelorShiftFiscalDocument>();
        // Rows arrive in date order, with local_number breaking ties between documents that share
        // a timestamp; a missing fiscal number becomes null.
        while (reader.Read())
            result.Add(new BrilelorShiftFiscalDocument(
                reader.GetString(0),
                (byte[])reader[1],
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetString(3)));
        return result;
    }

    /// <summary>
    /// Collects cash-affecting document types strictly before openedAt, for replaying register
    /// history up to a shift opening. When after is null, the lower bound is dropped and the whole
    /// history before openedAt is returned.
    /// </summary>
    public IReadOnlyList<BrilelorShiftFiscalDocument> GetRegisterCashBalanceDocumentsBefore(
        string registrarId,
        DateTimeOffset openedAt,
        DateTimeOffset? after = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT document_type, payload, fiscal_number, doc_date_utc
FROM fiscal_documents
WHERE fiscal_register_id = $id
  AND ($after IS NULL OR doc_date_utc > $after)
  AND doc_date_utc < $opened
  AND delivery_status IN ('acknowledged', 'pending', 'imported')
  AND document_type IN (
      'open-shift', 'sale', 'refund', 'cash-in', 'cash-out', 'cash-withdrawal',
      'offline-begin', 'offline-end', 'zrep', 'close-shift', 'xrep', 'storno'
  )
ORDER BY doc_date_utc, local_number;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        // A null after is bound as DBNull so the "$after IS NULL" branch turns the bound off. A
        // non-null after is exclusive, so a document stamped exactly at the checkpoint time is
        // left out.
        command.Parameters.AddWithValue("$after", after?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$opened", openedAt.ToUniversalTime().ToString("O"));
        using var reader = command.ExecuteReader();
        var result = new List<BrilelorShiftFiscalDocument>();
        while (reader.Read())
            result.Add(new BrilelorShiftFiscalDocument(
                reader.GetString(0),
                (byte[])reader[1],
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetString(3)));
        return result;
    }

    /// <summary>
    /// Finds the newest counted Z-report before openedAt together with its cash balance. Ties on
    /// date are broken by local_number, then id, both descending. Returns null when no such report
    /// exists or no balance can be obtained.
    /// </summary>
    public ShiftCashBalanceCheckpoint? GetLatestShiftCashBalanceCheckpointBefore(string registrarId, DateTimeOffset openedAt)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT d.payload, d.doc_date_utc, b.cash_balance
FROM fiscal_documents d
LEFT JOIN zreport_cash_balances b ON b.fiscal_document_id = d.id
WHERE d.fiscal_register_id = $id
  AND d.document_type = 'zrep'
  AND d.delivery_status IN ('acknowledged', 'pending', 'imported')
  AND d.doc_date_utc < $opened
ORDER BY d.doc_date_utc DESC, d.local_number DESC, d.id DESC
LIMIT 1;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$opened", openedAt.ToUniversalTime().ToString("O"));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;

        // A balance stored in zreport_cash_balances wins. Without one, the balance is read from
        // the report payload by DpsFiscalProtocol, and a null from there makes the method return
        // null. Stored text that fails to parse throws instead.
        var balance = reader.IsDBNull(2)
            ? DpsFiscalProtocol.ReadZReportCashBalance((byte[])reader[0])
            : ParseStoredCashBalance(reader.GetString(2));
        if (balance is null)
            return null;
        // A date without an offset is taken as UTC; an unparseable date is treated as corrupt data
        // and throws rather than being skipped.
        if (!DateTimeOffset.TryParse(
                reader.GetString(1),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var reportDate))
        {
            throw new InvalidDataException("The latest Z-report cash balance has an invalid document date.");
        }

        return new ShiftCashBalanceCheckpoint(reportDate, balance.Value);
    }

    /// <summary>
    /// Attaches a balance to the most recently created Z-report of the register whose online or
    /// offline fiscal number matches. Saving again for the same report overwrites the value through
    /// the conflict clause. Returns false when no matching Z-report exists, because then no row is
    /// written.
    /// </summary>
    public bool SaveZReportCashBalance(string registrarId, string zReportFiscalNumber, decimal cashBalance)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO zreport_cash_balances(fiscal_document_id, fiscal_register_id, cash_balance)
SELECT id, fiscal_register_id, $balance
FROM fiscal_documents
WHERE fiscal_register_id = $register_id
  AND document_type = 'zrep'
  AND (fiscal_number = $fiscal_number OR offline_fiscal_number = $fiscal_number)
ORDER BY created_at_utc DESC
LIMIT 1
ON CONFLICT(fiscal_document_id) DO UPDATE SET cash_balance = excluded.cash_balance;
""";
        command.Parameters.AddWithValue("$register_id", registrarId);
        command.Parameters.AddWithValue("$fiscal_number", zReportFiscalNumber);
        // Stored as invariant-culture text, which ParseStoredCashBalance reads back exactly; for
        // example 1234.50m becomes "1234.50", with no floating-point rounding.
        command.Parameters.AddWithValue("$balance", cashBalance.ToString(CultureInfo.InvariantCulture));
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Matches the fiscal number against both online and offline numbers and, among documents that
    /// have a stored balance, takes the most recently created one. Returns null when none matches.
    /// </summary>
    public decimal? GetZReportCashBalance(string registrarId, string zReportFiscalNumber)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT b.cash_balance
FROM zreport_cash_balances b
JOIN fiscal_documents d ON d.id = b.fiscal_document_id
WHERE d.fiscal_register_id = $register_id
  AND (d.fiscal_number = $fiscal_number OR d.offline_fiscal_number = $fiscal_number)
ORDER BY d.created_at_utc DESC
LIMIT 1;
""";
        command.Parameters.AddWithValue("$register_id", registrarId);
        command.Parameters.AddWithValue("$fiscal_number", zReportFiscalNumber);
        // When no row is found the scalar is not a string, which yields null; stored text that
        // will not parse throws inside ParseStoredCashBalance.
        return command.ExecuteScalar() is string value ? ParseStoredCashBalance(value) : null;
    }

    /// <summary>
    /// Parses with NumberStyles.Number in the invariant culture, so "-12.30" gives -12.30, while
    /// text like "abc" is treated as corrupt and throws.
    /// </summary>
    private static decimal ParseStoredCashBalance(string value)
    {
        if (!decimal.TryParse(
                value,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var result))
        {
            throw new InvalidDataException("The stored Z-report cash balance is invalid.");
        }
        return result;
    }

    /// <summary>
    /// Returns the cash at shift opening, computed at most once per register and opening instant,
    /// then cached. The order is: cache lookup, newest Z-report checkpoint before the opening, then
    /// replay of the documents after that checkpoint.
    /// </summary>
    public decimal GetOrCreateShiftOpeningCashBalance(string registrarId, DateTimeOffset openedAt)
    {
        // The cache key is the UTC round-trip text, so the same instant given in different offsets
        // maps to one key.
        var openedAtUtc = openedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        using var connection = Open();
        // The first lookup runs without a transaction, so the cached case costs a single query.
        if (ReadShiftOpeningCashBalanceCache(connection, transaction: null, registrarId, openedAtUtc) is decimal cachedBalance)
            return cachedBalance;

        var checkpoint = GetLatestShiftCashBalanceCheckpointBefore(registrarId, openedAt);
        var registerDocuments = GetRegisterCashBalanceDocumentsBefore(
            registrarId,
            openedAt,
            checkpoint?.ReportDate);
        // With no checkpoint and only offline-begin/offline-end documents (All is also true for an
        // empty list), there is nothing to replay and the balance is 0 without calling the
        // builder. Otherwise the replay starts from the checkpoint balance, or from 0 when there
        // is none. openingVerifiedByDps is true only when a checkpoint was found.
        var openingBalance = checkpoint is not null ||
                             !registerDocuments.All(document => document.DocumentType is "offline-begin" or "offline-end")
            ? BrilelorShiftClosureBuilder.CalculateCashBalanceFromDocuments(
                registerDocuments,
                null,
                null,
                openingVerifiedByDps: checkpoint is not null,
                null,
                null,
                openingBalance: checkpoint?.CashBalance ?? 0m)
            : 0m;

        using var transaction = connection.BeginTransaction();
        // Checks again inside the transaction. If another caller stored a value since the first
        // lookup, that value is returned and the one computed here is discarded, which avoids a
        // second row for the same key.
        if (ReadShiftOpeningCashBalanceCache(connection, transaction, registrarId, openedAtUtc) is decimal racedBalance)
        {
            transaction.Commit();
            return racedBalance;
        }
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO shift_opening_cash_balances(
    fiscal_register_id, shift_opened_at_utc, opening_cash_balance)
VALUES ($register_id, $opened_at, $balance);
""";
        insert.Parameters.AddWithValue("$register_id", registrarId);
        insert.Parameters.AddWithValue("$opened_at", openedAtUtc);
        // Written as invariant text, matching what ReadShiftOpeningCashBalanceCache parses.
        insert.Parameters.AddWithValue("$balance", openingBalance.ToString(CultureInfo.InvariantCulture));
        insert.ExecuteNonQuery();
        transaction.Commit();
        return openingBalance;
    }

    /// <summary>
    /// Looks up the cached balance for the exact register and UTC opening text, joining the given
    /// transaction when one is passed. Returns null when no entry exists; stored text that fails to
    /// parse throws.
    /// </summary>
    private static decimal? ReadShiftOpeningCashBalanceCache(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string registrarId,
        string openedAtUtc)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT opening_cash_balance
FROM shift_opening_cash_balances
WHERE fiscal_register_id = $register_id AND shift_opened_at_utc = $opened_at;
""";
        command.Parameters.AddWithValue("$register_id", registrarId);
        command.Parameters.AddWithValue("$opened_at", openedAtUtc);
        if (command.ExecuteScalar() is not string storedBalance)
            return null;
        if (!decimal.TryParse(
                storedBalance,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var result))
        {
            throw new InvalidDataException("The cached shift opening cash balance is invalid.");
        }
        return result;
    }

    /// <summary>
    /// Deletes cached opening balances for shifts opened at or after the document's date, because
    /// those shifts' balances may include that document. When the date cannot be parsed, the
    /// affected shifts cannot be told apart, so every entry of the register is dropped.
    /// </summary>
    private static void InvalidateShiftOpeningCashBalanceCache(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string registrarId,
        string documentDateUtc)
    {
        if (!DateTimeOffset.TryParse(
                documentDateUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var documentDate))
        {
            using var clearRegister = connection.CreateCommand();
            clearRegister.Transaction = transaction;
            clearRegister.CommandText = """
DELETE FROM shift_opening_cash_balances WHERE fiscal_register_id = $register_id;
""";
            clearRegister.Parameters.AddWithValue("$register_id", registrarId);
            clearRegister.ExecuteNonQuery();
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
DELETE FROM shift_opening_cash_balances
WHERE fiscal_register_id = $register_id AND shift_opened_at_utc >= $document_date;
""";
        command.Parameters.AddWithValue("$register_id", registrarId);
        // The date is re-emitted as UTC round-trip text so the >= string comparison lines up with
        // the cache keys written by GetOrCreateShiftOpeningCashBalance.
        command.Parameters.AddWithValue(
            "$document_date",
            documentDate.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists pending documents that already carry a signed payload, ordered by local number and
    /// then creation time. local_number and offline fiscal number may be null; participates_in_hash
    /// maps to true only when it equals 1.
    /// </summary>
    public IReadOnlyList<OfflineChainDocument> GetPendingOfflineChain(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, document_type, payload, signed_payload, payload_sha256, local_number,
       offline_fiscal_number, participates_in_hash
FROM fiscal_documents
WHERE fiscal_register_id = $id AND delivery_status = 'pending' AND signed_payload IS NOT NULL
ORDER BY local_number, created_at_utc;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        using var reader = command.ExecuteReader();
        var result = new List<OfflineChainDocument>();
        while (reader.Read())
            result.Add(new OfflineChainDocument(
                reader.GetString(0),
                reader.GetString(1),
                (byte[])reader[2],
                (byte[])reader[3],
                reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetInt64(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetInt64(7) == 1));
        return result;
    }

    /// <summary>
    /// Returns the sale, refund and storno receipts of the shift ending at the Z-report numbered
    /// zLocalNumber. These are the receipts strictly between the last open-shift or Z-report before
    /// it and the Z-report itself.
    /// </summary>
    public IReadOnlyList<(string DocumentType, byte[] Payload)> GetShiftReceiptsBeforeLocalNumber(
        string registrarId, long zLocalNumber)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Example: open-shift at 10, sales at 11 and 12, Z-report at 13 returns 11 and 12. When no
        // earlier boundary exists, COALESCE falls back to -1 and every receipt below 13 is
        // returned.
        command.CommandText = """
SELECT document_type, payload
FROM fiscal_documents
WHERE fiscal_register_id = $id
  AND document_type IN ('sale', 'refund', 'storno')
  AND delivery_status IN ('acknowledged', 'pending', 'imported')
  AND local_number < $z
  AND local_number > COALESCE((
        SELECT MAX(local_number) FROM fiscal_documents
        WHERE fiscal_register_id = $id
          AND local_number < $z
          AND document_type IN ('open-shift', 'zrep')
          AND delivery_status IN ('acknowledged', 'pending', 'imported')), -1)
ORDER BY local_number;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$z", zLocalNumber);
        using var reader = command.ExecuteReader();
        var result = new List<(string DocumentType, byte[] Payload)>();
        while (reader.Read())
            result.Add((reader.GetString(0), (byte[])reader[1]));
        return result;
    }

    /// <summary>
    /// Applies a batch of rewrites to pending offline documents in one transaction. Each rewrite
    /// replaces payload, signature, hash, chain link and fiscal number, may attach a Z-report
    /// balance, and repoints shift records that hold the old number. A throw leaves the transaction
    /// uncommitted, so nothing is kept.
    /// </summary>
    public void RewriteOfflineDocuments(string registrarId, IReadOnlyList<OfflineDocumentRewrite> rewrites)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        foreach (var rewrite in rewrites)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // fiscal_number is replaced only while it still equals the old number;
            // offline_fiscal_number is always set to the new one.
            command.CommandText = """
UPDATE fiscal_documents
SET payload = $payload, signed_payload = $signed, payload_sha256 = $sha,
    previous_document_hash = $previous_hash,
    offline_fiscal_number = $new_fn,
    fiscal_number = CASE WHEN fiscal_number = $old_fn THEN $new_fn ELSE fiscal_number END
WHERE id = $id AND fiscal_register_id = $register_id AND delivery_status = 'pending';
""";
            command.Parameters.AddWithValue("$id", rewrite.Id);
            command.Parameters.AddWithValue("$register_id", registrarId);
            command.Parameters.AddWithValue("$payload", rewrite.Payload);
            command.Parameters.AddWithValue("$signed", rewrite.SignedPayload);
            command.Parameters.AddWithValue("$sha", rewrite.PayloadSha256);
            command.Parameters.AddWithValue("$previous_hash", rewrite.PreviousDocumentHash ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$old_fn", rewrite.OldFiscalNumber);
            command.Parameters.AddWithValue("$new_fn", rewrite.NewFiscalNumber);
            // A document that is no longer pending, or belongs to another register, updates zero
            // rows. Throwing then aborts the whole batch, so no partial chain is saved.
            if (command.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("Офлайн-документ для виправлення вже не очікує відправлення.");

            if (rewrite.ZReportCashBalance is decimal cashBalance)
            {
                using var save = connection.CreateCommand();
                save.Transaction = transaction;
                // INSERT OR IGNORE keeps a balance already stored for this document, whereas
                // SaveZReportCashBalance overwrites one.
                save.CommandText = """
INSERT OR IGNORE INTO zreport_cash_balances(fiscal_document_id, fiscal_register_id, cash_balance)
VALUES ($id, $register_id, $balance);
""";
                save.Parameters.AddWithValue("$id", rewrite.Id);
                save.Parameters.AddWithValue("$register_id", registrarId);
                save.Parameters.AddWithValue("$balance", cashBalance.ToString(CultureInfo.InvariantCulture));
                save.ExecuteNonQuery();
            }

            // Shifts are touched only when the number actually changes. The WHERE clause limits
            // the update to shifts holding the old number in any of the four columns, and each
            // CASE rewrites only the columns that match.
            if (rewrite.OldFiscalNumber != rewrite.NewFiscalNumber)
            {
                using var shiftUpdate = connection.CreateCommand();
                shiftUpdate.Transaction = transaction;
                shiftUpdate.CommandText = """
UPDATE shifts SET
    open_shift_fiscal_num = CASE WHEN open_shift_fiscal_num = $old_fn THEN $new_fn ELSE open_shift_fiscal_num END,
    close_shift_fiscal_num = CASE WHEN close_shift_fiscal_num = $old_fn THEN $new_fn ELSE close_shift_fiscal_num END,
    z_rep_fiscal_num = CASE WHEN z_rep_fiscal_num = $old_fn THEN $new_fn ELSE z_rep_fiscal_num END,
    fiscal_shift_number = CASE WHEN fiscal_shift_number = $old_fn THEN $new_fn ELSE fiscal_shift_number END
WHERE fiscal_register_id = $register_id
  AND $old_fn IN (open_shift_fiscal_num, close_shift_fiscal_num, z_rep_fiscal_num, fiscal_shift_number);
""";
                shiftUpdate.Parameters.AddWithValue("$register_id", registrarId);
                shiftUpdate.Parameters.AddWithValue("$old_fn", rewrite.OldFiscalNumber);
                shiftUpdate.Parameters.AddWithValue("$new_fn", rewrite.NewFiscalNumber);
                shiftUpdate.ExecuteNonQuery();
            }
        }
        transaction.Commit();
    }

    /// <summary>
    /// Returns the sale, refund and storno documents in the inclusive window. Unlike the
    /// cash-balance queries, it has no delivery_status filter, so documents of every status are
    /// included.
    /// </summary>
    public IReadOnlyList<BrilelorShiftFiscalDocument> GetShiftClosureDocuments(string registrarId, DateTimeOffset openedAt, DateTimeOffset closedAt)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT document_type, payload, fiscal_number, doc_date_utc
FROM fiscal_documents
WHERE fiscal_register_id = $id
  AND doc_date_utc >= $opened
  AND doc_date_utc <= $closed
  AND document_type IN ('sale', 'refund', 'storno')
ORDER BY doc_date_utc, local_number;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$opened", openedAt.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$closed", closedAt.ToUniversalTime().ToString("O"));
        using var reader = command.ExecuteReader();
        var result = new List<BrilelorShiftFiscalDocument>();
        while (reader.Read())
            result.Add(new BrilelorShiftFiscalDocument(
                reader.GetString(0),
                (byte[])reader[1],
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetString(3)));
        return result;
    }

    /// <summary>
    /// Counts all of the register's documents, or only pending ones when onlyPending is set; the
    /// flag is bound as 0 or 1 so one statement covers both cases.
    /// </summary>
    public int CountDocuments(string registrarId, bool onlyPending)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT COUNT(*) FROM fiscal_documents
WHERE fiscal_register_id = $id AND ($pending = 0 OR delivery_status = 'pending');
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$pending", onlyPending ? 1 : 0);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Queues an integration event with a new GUID id in "N" format (32 hex digits, no hyphens),
    /// zero attempts and the current UTC time. A null lastError is stored as NULL.
    /// </summary>
    public void EnqueueOutbox(string companyId, string eventType, string payloadJson, string status, string? lastError = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO integration_outbox(
    event_id, company_id, event_type, payload_json, status, attempts, created_at_utc, last_error)
VALUES ($id, $company_id, $event_type, $payload, $status, 0, $created, $last_error);
""";
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$event_type", eventType);
        command.Parameters.AddWithValue("$payload", payloadJson);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$last_error", lastError ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }
}
