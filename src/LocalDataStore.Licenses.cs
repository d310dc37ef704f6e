/*
 * Keeps the local SQLite records behind imported history documents, per-register license tickets,
 * license session flags and an idempotency ledger for fiscal operations. Each method opens its own
 * connection through Open(), and the multi-step ones run inside a transaction. The license methods
 * split their work between two tables: ticket results go into fiscal_register_licenses, while
 * session state is written onto fiscal_registers rows. ListLicensedRegistrars picks registers that
 * have recent documents which were not imported. Fiscal operations follow a fixed order:
 * BeginMariaFiscalOperation reserves a pending row, and then CompleteMariaFiscalOperation stores
 * its result or ReleaseMariaFiscalOperation drops it.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class LocalDataStore
{
    /// <summary>
    /// Returns false without writing when the register already holds a document with the same
    /// fiscal or offline fiscal number. Otherwise it inserts the row as 'imported' and returns
    /// true. The check and the insert share one transaction.
    /// </summary>
    public bool SaveImportedHistoryDocument(HistoryDocumentInsert document)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using (var exists = connection.CreateCommand())
        {
            exists.Transaction = transaction;
            // The IS NOT NULL guards mean a missing number is never compared. For example, an
            // import with fiscal number null and offline number X matches only on
            // offline_fiscal_number = X. When both numbers are null, or the register id is null,
            // nothing can match and the document is always inserted.
            exists.CommandText = """
SELECT 1 FROM fiscal_documents
WHERE fiscal_register_id = $register
  AND (($fiscal IS NOT NULL AND fiscal_number = $fiscal)
    OR ($offline IS NOT NULL AND offline_fiscal_number = $offline))
LIMIT 1;
""";
            exists.Parameters.AddWithValue("$register", document.RegisterId ?? (object)DBNull.Value);
            exists.Parameters.AddWithValue("$fiscal", document.FiscalNumber ?? (object)DBNull.Value);
            exists.Parameters.AddWithValue("$offline", document.OfflineFiscalNumber ?? (object)DBNull.Value);
            if (exists.ExecuteScalar() is not null)
            {
                // Nothing has been written at this point, so committing only closes the
                // transaction before the method reports a duplicate.
                transaction.Commit();
                return false;
            }
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Both created_at_utc and acknowledged_at_utc receive $created, which is the document's
        // own date rather than the import time. participates_in_hash is fixed at 0 for imported
        // rows.
        command.CommandText = """
INSERT INTO fiscal_documents(
    id, company_id, fiscal_register_id, shift_id, document_type, payload, payload_sha256,
    delivery_status, fiscal_number, created_at_utc, acknowledged_at_utc, offline_fiscal_number,
    participates_in_hash, doc_class, check_doc_type, check_doc_subtype, doc_date_utc,
    total_sum, dps_shift_id)
VALUES(
    $id, $company, $register, $shift_id, $type, $payload, $sha, 'imported', $fiscal, $created,
    $created, $offline, 0, $class, $check_type, $check_subtype, $doc_date,
    $sum, $dps_shift);
""";
        command.Parameters.AddWithValue("$id", document.Id);
        command.Parameters.AddWithValue("$company", document.CompanyId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$register", document.RegisterId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$shift_id", document.LocalShiftId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$type", document.DocumentType ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$payload", document.Payload);
        command.Parameters.AddWithValue("$sha", document.PayloadSha256 ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$fiscal", document.FiscalNumber ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$created", document.DocumentDateUtc ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$offline", document.OfflineFiscalNumber ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$class", document.DocumentClass ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$check_type", document.CheckDocumentType ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$check_subtype", document.CheckDocumentSubtype ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$doc_date", document.DocumentDateUtc ?? (object)DBNull.Value);
        // The sum is stored as invariant-culture text, so 12.5 becomes "12.5" even where the
        // current culture writes "12,5".
        command.Parameters.AddWithValue("$sum", document.TotalSum?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$dps_shift", document.DpsShiftId ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
        // The transaction is passed in and this call runs before Commit, so it lands or rolls back
        // together with the insert.
        InvalidateShiftOpeningCashBalanceCache(connection, transaction, document.RegisterId, document.DocumentDateUtc);
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Binds the shift fields for a caller-supplied statement that uses these parameter names. The
    /// state is derived rather than passed in: a null ClosedAtUtc gives "open" and any value gives
    /// "closed". Testing is stored as 1 or 0.
    /// </summary>
    private static void AddShiftParameters(SqliteCommand command, HistoryShiftInsert shift)
    {
        command.Parameters.AddWithValue("$register_id", shift.RegisterId);
        command.Parameters.AddWithValue("$state", shift.ClosedAtUtc is null ? "open" : "closed");
        command.Parameters.AddWithValue("$opened", shift.OpenedAtUtc);
        command.Parameters.AddWithValue("$closed", shift.ClosedAtUtc ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$dps_id", shift.DpsShiftId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$open_fn", shift.OpenShiftFiscalNumber ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$close_fn", shift.CloseShiftFiscalNumber ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$z_fn", shift.ZReportFiscalNumber ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$open_name", shift.OpenName ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$close_name", shift.CloseName ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$testing", shift.Testing ? 1 : 0);
    }

    /// <summary>
    /// The one-row derived table LEFT JOINed to the licenses table always yields a row. A registrar
    /// with no license row therefore still gets nulls for the ticket fields plus its latest
    /// document time. That last column takes MAX(created_at_utc) over every document of the
    /// register, imported ones included.
    /// </summary>
    public BrilelorLicenseTicketState GetLicenseTicketState(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT l.ticket, l.ticket_received_at_utc, l.synced_at_utc, l.last_attempt_utc, l.status, l.payment_url,
       (SELECT MAX(d.created_at_utc) FROM fiscal_documents d WHERE d.fiscal_register_id = $id)
FROM (SELECT $id AS id) target
LEFT JOIN fiscal_register_licenses l ON l.registrar_id = target.id;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        using var reader = command.ExecuteReader();
        // This fallback leaves every field of the state null.
        if (!reader.Read()) return new BrilelorLicenseTicketState(null, null, null, null, null, null, null);
        // Text columns map to null when NULL. The three timestamps and the latest document time go
        // through ReadUtc, so unparsable text also becomes null.
        return new BrilelorLicenseTicketState(reader.IsDBNull(0) ? null : reader.GetString(0), ReadUtc(reader, 1), ReadUtc(reader, 2), ReadUtc(reader, 3), reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5), ReadUtc(reader, 6));
    }

    /// <summary>
    /// This is an upsert guarded by WHERE EXISTS. For an id absent from fiscal_registers, the
    /// SELECT yields no row, nothing is inserted, and no conflict update fires. ReceivedAt is
    /// written to ticket_received_at_utc, synced_at_utc and last_attempt_utc alike.
    /// </summary>
    public void SaveLicenseCheckResult(string registrarId, BrilelorLicenseCheckRecord result)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO fiscal_register_licenses(
    registrar_id, ticket, ticket_received_at_utc, valid_until_utc, unlimited, license_type,
    allowed, status, payment_url, synced_at_utc, last_attempt_utc)
SELECT $id, $ticket, $received_at, $valid_until, $unlimited, $license_type,
       $allowed, $status, $payment_url, $received_at, $received_at
WHERE EXISTS (SELECT 1 FROM fiscal_registers WHERE id = $id)
ON CONFLICT(registrar_id) DO UPDATE SET
    ticket = excluded.ticket,
    ticket_received_at_utc = excluded.ticket_received_at_utc,
    valid_until_utc = excluded.valid_until_utc,
    unlimited = excluded.unlimited,
    license_type = excluded.license_type,
    allowed = excluded.allowed,
    status = excluded.status,
    payment_url = excluded.payment_url,
    synced_at_utc = excluded.synced_at_utc,
    last_attempt_utc = excluded.last_attempt_utc;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$ticket", result.Ticket ?? (object)DBNull.Value);
        // The "O" format on a UTC DateTime gives round-trip ISO 8601 text ending in Z, which
        // ReadUtc parses back as UTC.
        command.Parameters.AddWithValue("$received_at", result.ReceivedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$valid_until", result.ValidUntil?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        // Three states are kept apart: null stores NULL, true stores 1 and false stores 0.
        command.Parameters.AddWithValue("$unlimited", result.Unlimited is null ? DBNull.Value : result.Unlimited.Value ? 1 : 0);
        command.Parameters.AddWithValue("$license_type", result.LicenseType ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$allowed", result.Allowed ? 1 : 0);
        command.Parameters.AddWithValue("$status", result.Status ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$payment_url", result.PaymentUrl ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Updates only last_attempt_utc, leaving an existing ticket and status untouched. A first
    /// attempt creates a row with just these two columns set, again only for ids present in
    /// fiscal_registers.
    /// </summary>
    public void RecordLicenseCheckAttempt(string registrarId, DateTimeOffset attemptedAt)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO fiscal_register_licenses(registrar_id, last_attempt_utc)
SELECT $id, $attempted_at
WHERE EXISTS (SELECT 1 FROM fiscal_registers WHERE id = $id)
ON CONFLICT(registrar_id) DO UPDATE SET last_attempt_utc = excluded.last_attempt_utc;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$attempted_at", attemptedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the ticket rows of every register of the company. The session columns on
    /// fiscal_registers are left as they are.
    /// </summary>
    public void ClearLicenseTickets(string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
DELETE FROM fiscal_register_licenses
WHERE registrar_id IN (SELECT id FROM fiscal_registers WHERE company_id = $company_id);
""";
        command.Parameters.AddWithValue("$company_id", companyId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Changes state, status and payment URL only on a register whose session was begun
    /// (license_session_id set). Otherwise the update silently affects no row.
    /// license_operations_used is kept.
    /// </summary>
    public void ApplyLicenseResultToSession(string registrarId, bool allowed, string? status, string? paymentUrl)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE fiscal_registers
SET license_state = $state,
    license_status = $status,
    license_payment_url = $payment_url
WHERE id = $id AND license_session_id IS NOT NULL;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$state", allowed ? "allowed" : "denied");
        command.Parameters.AddWithValue("$status", status ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$payment_url", paymentUrl ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Starts a session unconditionally, overwriting any previous session id and resetting
    /// license_operations_used to 0. State becomes "allowed" or "denied" from the flag.
    /// </summary>
    public void BeginLicenseSession(string registrarId, string sessionId, bool allowed, string? status, string? paymentUrl)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE fiscal_registers
SET license_session_id = $session_id,
    license_state = $state,
    license_operations_used = 0,
    license_status = $status,
    license_payment_url = $payment_url
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$session_id", sessionId);
        command.Parameters.AddWithValue("$state", allowed ? "allowed" : "denied");
        command.Parameters.AddWithValue("$status", status ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$payment_url", paymentUrl ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true only when exactly one row changed. That requires the given session to still be
    /// current and its state to be 'allowed'. A denied register or a session replaced by
    /// BeginLicenseSession returns false and is left unchanged.
    /// </summary>
    public bool ResetLicenseSessionState(string registrarId, string sessionId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE fiscal_registers
SET license_state = 'unknown',
    license_operations_used = 0
WHERE id = $id AND license_session_id = $session_id AND license_state = 'allowed';
""";
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$session_id", sessionId);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Lists registers that are active, not closed, have a real fiscal number, and have at least
    /// one non-imported document created at or after usedSince. Rows come back in register creation
    /// order.
    /// </summary>
    public IReadOnlyList<FiscalRegistrarRecord> ListLicensedRegistrars(DateTimeOffset usedSince)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // ReadRegistrar receives each row as selected here, so this column list and its order are
        // what it reads.
        command.CommandText = """
SELECT r.id, r.company_id, c.tax_id, c.legal_name, r.fiscal_number, r.point_name, r.point_address,
       r.registrar_name, r.org_name, r.tin, r.ipn, r.cash_desk_num, r.is_active, r.next_local_num,
       r.offline_sequence, r.offline_session_id, r.offline_seed, r.cashier_name, r.testing,
       r.manual_offline, r.closed, r.state_json, r.objects_json, r.offline_started_at_utc,
       r.offline_month_seconds, r.offline_month_key,
       COALESCE(
           (SELECT m.relative_file_name
            FROM cashier_users u
            JOIN certificate_metadata m ON m.id = u.certificate_id AND m.company_id = u.company_id
            WHERE u.company_id = c.id AND u.fiscal_register_id = r.id
            ORDER BY u.is_enabled DESC, u.created_at_utc DESC LIMIT 1),
           (SELECT relative_file_name FROM certificate_metadata m
            WHERE m.company_id = c.id ORDER BY m.created_at_utc DESC LIMIT 1)),
       r.license_session_id, r.license_state, r.license_operations_used,
           r.license_status, r.license_payment_url, r.offline_chain_started_at_utc
FROM fiscal_registers r
JOIN companies c ON c.id = r.company_id
WHERE r.is_active = 1
  AND r.closed = 0
  AND lower(trim(r.fiscal_number)) NOT IN ('', 'undefinedundefined', 'undefined', 'null')
  AND EXISTS (
      SELECT 1 FROM fiscal_documents d
      WHERE d.fiscal_register_id = r.id
        AND d.created_at_utc >= $used_since
        AND d.delivery_status <> 'imported')
ORDER BY r.created_at_utc;
""";
        // created_at_utc is compared as text, so this cutoff is converted to UTC first. The
        // comparison follows time order only while both sides share the same "O" text layout.
        command.Parameters.AddWithValue("$used_since", usedSince.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        var registrars = new List<FiscalRegistrarRecord>();
        while (reader.Read())
        {
            registrars.Add(ReadRegistrar(reader));
        }
        return registrars;
    }

    /// <summary>
    /// Returns null instead of throwing for NULL or unparsable text. Text without an offset is
    /// taken as UTC, and text with an offset is shifted to UTC, so +02:00 moves back two hours.
    /// </summary>
    private static DateTimeOffset? ReadUtc(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) || !DateTimeOffset.TryParse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) ? null : parsed.ToUniversalTime();

    /// <summary>
    /// Reserves the operation key or finds the existing reservation, then returns the stored row. A
    /// caller can thereby see a prior pending, completed or failed result for the same key. The
    /// final record argument is true only when this call created the row.
    /// </summary>
    public MariaFiscalOperationRecord BeginMariaFiscalOperation(
        string registerScope,
        string operationKey,
        string requestSha256)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        int inserted;
        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText =
                """
                INSERT INTO maria_fiscal_operations(
                    register_scope, operation_key, request_sha256, status, created_at_utc, updated_at_utc)
                VALUES ($scope, $key, $hash, 'pending', $now, $now)
                ON CONFLICT(register_scope, operation_key) DO NOTHING;
                """;
            insert.Parameters.AddWithValue("$scope", registerScope);
            insert.Parameters.AddWithValue("$key", operationKey);
            insert.Parameters.AddWithValue("$hash", requestSha256);
            insert.Parameters.AddWithValue("$now", now);
            // ON CONFLICT DO NOTHING makes this 1 for a new key and 0 when the scope and key
            // already exist.
            inserted = insert.ExecuteNonQuery();
        }

        MariaFiscalOperationRecord record;
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText =
                """
                SELECT request_sha256, status, response_status, response_content_type, response_body, error,
                       created_at_utc, updated_at_utc
                FROM maria_fiscal_operations
                WHERE register_scope = $scope AND operation_key = $key;
                """;
            select.Parameters.AddWithValue("$scope", registerScope);
            select.Parameters.AddWithValue("$key", operationKey);
            using var reader = select.ExecuteReader();
            if (!reader.Read())
            {
                // Within the same transaction the row was either just inserted or already present,
                // so this is reached only if that read finds nothing.
                throw new InvalidOperationException("Maria fiscal operation could not be read after reservation.");
            }

            record = new MariaFiscalOperationRecord(
                registerScope,
                operationKey,
                reader.GetString(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetInt32(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : (byte[])reader[4],
                reader.IsDBNull(5) ? null : reader.GetString(5),
                DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
                DateTimeOffset.Parse(reader.GetString(7), CultureInfo.InvariantCulture),
                inserted == 1);
        }

        // The comparison is ordinal, so hashes differing only in letter case count as different
        // requests. No commit happens on this path, and the transaction is rolled back on dispose;
        // it had inserted nothing anyway, since a new row always carries this hash.
        if (!string.Equals(record.RequestSha256, requestSha256, StringComparison.Ordinal))
        {
            throw new MariaFiscalOperationConflictException(
                "Idempotency key was reused with a different request body.");
        }

        transaction.Commit();
        return record;
    }

    /// <summary>
    /// Stores the outcome of a reserved operation. It accepts only "completed" or "failed", and
    /// only a row still 'pending' is updated.
    /// </summary>
    public void CompleteMariaFiscalOperation(
        string registerScope,
        string operationKey,
        string status,
        int? responseStatus,
        string? responseContentType,
        byte[]? responseBody,
        string? error)
    {
        if (status is not ("completed" or "failed"))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        using var connection = Open();
        using var update = connection.CreateCommand();
        update.CommandText =
            """
            UPDATE maria_fiscal_operations
            SET status = $status,
                response_status = $response_status,
                response_content_type = $response_content_type,
                response_body = $response_body,
                error = $error,
                updated_at_utc = $now
            WHERE register_scope = $scope AND operation_key = $key AND status = 'pending';
            """;
        update.Parameters.AddWithValue("$status", status);
        update.Parameters.AddWithValue("$response_status", responseStatus ?? (object)DBNull.Value);
        update.Parameters.AddWithValue("$response_content_type", responseContentType ?? (object)DBNull.Value);
        // The type is set explicitly so both a byte array and DBNull bind as a blob parameter.
        update.Parameters.Add("$response_body", SqliteType.Blob).Value = responseBody ?? (object)DBNull.Value;
        update.Parameters.AddWithValue("$error", error ?? (object)DBNull.Value);
        update.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        update.Parameters.AddWithValue("$scope", registerScope);
        update.Parameters.AddWithValue("$key", operationKey);
        // Throws when no pending row matched, for example after ReleaseMariaFiscalOperation, after
        // an earlier completion, or for a key never reserved.
        if (update.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException(
                "Maria fiscal operation was no longer pending when its result was stored.");
        }
    }

    /// <summary>
    /// Drops a still pending row, so a retry under the same key runs the operation again.
    /// </summary>
    public void ReleaseMariaFiscalOperation(string registerScope, string operationKey)
    {
        using var connection = Open();
        using var delete = connection.CreateCommand();
        delete.CommandText =
            """
            DELETE FROM maria_fiscal_operations
            WHERE register_scope = $scope AND operation_key = $key AND status = 'pending';
            """;
        delete.Parameters.AddWithValue("$scope", registerScope);
        delete.Parameters.AddWithValue("$key", operationKey);
        // Rows that are completed or failed are not matched, so their stored results remain for
        // later calls with the same key. A missing or finished key changes nothing and raises no
        // error.
        delete.ExecuteNonQuery();
    }
}
