/*
 * Stores and reads fiscal registrar rows in SQLite. Every public method opens its own connection
 * through Open and runs one statement, except AllocateOfflineNumbers, which runs a read and a
 * write in one transaction. The four registrar queries return the same 33 columns in the same
 * order, and ReadRegistrar maps them to FiscalRegistrarRecord. The licence columns form a small
 * state machine: BeginLicenseSession installs a session id in state 'unknown',
 * TryConsumeLicenseGraceOperation and CompleteLicenseCheck act only while that id is current, and
 * EndLicenseSession clears it. AllocateOfflineNumbers hands out counter pairs, and
 * RestoreOfflineNumbers gives the last pair back only if nothing was allocated after it.
 */
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class LocalDataStore
{
    /// <summary>
    /// Runs a statement with no explicit transaction by passing a null transaction to the overload
    /// below.
    /// </summary>
    static void Execute(SqliteConnection connection, string commandText)
        => Execute(connection, null, commandText);

    /// <summary>
    /// Binds the command to the given transaction before running it. Microsoft.Data.Sqlite rejects
    /// a command whose Transaction does not match a transaction already open on the connection, so
    /// callers inside a transaction must pass it. The affected-row count is discarded.
    /// </summary>
    static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string commandText)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = commandText;
        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns one registrar owned by ownerIdentityId, or null. A null companyId or fiscalNumber
    /// turns that filter off. Rows are ordered open before closed, then active before inactive,
    /// then oldest first. Example: a closed row A, an older open inactive row B and an open active
    /// row C give C.
    /// </summary>
    public FiscalRegistrarRecord? GetRegistrar(string ownerIdentityId, string? companyId, string? fiscalNumber = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The COALESCE column is the certificate file name. It first takes the certificate of a
        // cashier user linked to this register, preferring enabled users and then the newest. If
        // there is none, it takes the company's newest certificate, and it is NULL when the
        // company has none at all.
        command.CommandText =
            """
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
            WHERE c.owner_identity_id = $owner
              AND ($company_id IS NULL OR c.id = $company_id)
              AND ($fiscal_number IS NULL OR r.fiscal_number = $fiscal_number)
            ORDER BY r.closed, r.is_active DESC, r.created_at_utc
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$owner", ownerIdentityId);
        // DBNull binds SQL NULL, so "$company_id IS NULL" is true and the company filter drops
        // out. The same holds for $fiscal_number below.
        command.Parameters.AddWithValue("$company_id", (object?)companyId ?? DBNull.Value);
        command.Parameters.AddWithValue("$fiscal_number", (object?)fiscalNumber ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        // Read returns false when nothing matched, and the method then returns null rather than
        // throwing.
        return reader.Read() ? ReadRegistrar(reader) : null;
    }

    /// <summary>
    /// Matches on the register id alone, with none of the owner or company filters of GetRegistrar.
    /// The column list must stay identical to the other queries because ReadRegistrar reads by
    /// position.
    /// </summary>
    public FiscalRegistrarRecord? GetRegistrarById(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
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
            JOIN companies c ON c.id = r.company_id WHERE r.id = $id LIMIT 1;
            """;
        command.Parameters.AddWithValue("$id", registrarId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadRegistrar(reader) : null;
    }

    /// <summary>
    /// Lists the owner's registers that are flagged manual_offline and not closed, oldest first.
    /// The result is an empty list when none match.
    /// </summary>
    public IReadOnlyList<FiscalRegistrarRecord> ListManualOfflineRegistrars(string ownerIdentityId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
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
            WHERE c.owner_identity_id = $owner
              AND r.manual_offline = 1
              AND r.closed = 0
            ORDER BY r.created_at_utc;
            """;
        command.Parameters.AddWithValue("$owner", ownerIdentityId);
        using var reader = command.ExecuteReader();
        var registrars = new List<FiscalRegistrarRecord>();
        while (reader.Read())
            registrars.Add(ReadRegistrar(reader));
        return registrars;
    }

    /// <summary>
    /// Same selection as ListManualOfflineRegistrars, but across all owners.
    /// </summary>
    public IReadOnlyList<FiscalRegistrarRecord> ListAllManualOfflineRegistrars()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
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
            WHERE r.manual_offline = 1
              AND r.closed = 0
            ORDER BY r.created_at_utc;
            """;
        using var reader = command.ExecuteReader();
        var registrars = new List<FiscalRegistrarRecord>();
        while (reader.Read())
            registrars.Add(ReadRegistrar(reader));
        return registrars;
    }

    /// <summary>
    /// Inserts a register, or updates the existing row with the same company_id and fiscal_number.
    /// SQLite only accepts this ON CONFLICT target if a unique index covers those two columns. On
    /// update, id, created_at_utc and work_mode keep their stored values. is_active also keeps its
    /// stored value unless the incoming row is closed, which forces it to 0. Example: an active row
    /// upserted with IsActive false and Closed false stays active. The same row upserted with
    /// Closed true becomes inactive.
    /// </summary>
    public void UpsertRegistrar(FiscalRegistrarUpsert registrar)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO fiscal_registers(
                id, company_id, fiscal_number, work_mode, created_at_utc, point_name, point_address,
                registrar_name, org_name, tin, ipn, cash_desk_num, is_active, closed)
            VALUES (
                $id, $company_id, $fiscal_number, 'online', $created_at_utc, $point_name, $point_address,
                $registrar_name, $org_name, $tin, $ipn, $cash_desk_num, $is_active, $closed)
            ON CONFLICT(company_id, fiscal_number) DO UPDATE SET
                point_name = excluded.point_name,
                point_address = excluded.point_address,
                registrar_name = excluded.registrar_name,
                org_name = excluded.org_name,
                tin = excluded.tin,
                ipn = excluded.ipn,
                cash_desk_num = excluded.cash_desk_num,
                closed = excluded.closed,
                is_active = CASE WHEN excluded.closed = 1 THEN 0 ELSE fiscal_registers.is_active END;
            """;
        // A fresh id as 32 hex digits with no dashes. It is used only when a row is inserted; on
        // conflict it is discarded and the stored id kept.
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$company_id", registrar.CompanyId);
        command.Parameters.AddWithValue("$fiscal_number", registrar.FiscalNumber);
        // The round-trip "O" format gives an ISO 8601 UTC timestamp text.
        command.Parameters.AddWithValue("$created_at_utc", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$point_name", registrar.PointName);
        command.Parameters.AddWithValue("$point_address", registrar.PointAddress);
        command.Parameters.AddWithValue("$registrar_name", registrar.RegistrarName);
        command.Parameters.AddWithValue("$org_name", registrar.OrganizationName);
        command.Parameters.AddWithValue("$tin", registrar.Tin);
        command.Parameters.AddWithValue("$ipn", (object?)registrar.Ipn ?? DBNull.Value);
        command.Parameters.AddWithValue("$cash_desk_num", registrar.CashDeskNumber);
        // Writes 0 only when the value equals false; any other value gives 1.
        command.Parameters.AddWithValue("$is_active", registrar.IsActive == false ? 0 : 1);
        command.Parameters.AddWithValue("$closed", registrar.Closed == false ? 0 : 1);
        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the company's registers whose fiscal number, trimmed and lower-cased, is one of the
    /// listed placeholder strings, so " Undefined " also matches. A row is only deleted when no
    /// fiscal_documents or shifts row references it. Returns the number of rows deleted, which is 0
    /// when nothing qualifies.
    /// </summary>
    public int RemoveUnlinkedRegistrarPlaceholders(string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM fiscal_registers
            WHERE company_id = $company_id
              AND lower(trim(fiscal_number)) IN ('undefinedundefined', 'undefined', 'null')
              AND NOT EXISTS (
                  SELECT 1 FROM fiscal_documents d WHERE d.fiscal_register_id = fiscal_registers.id)
              AND NOT EXISTS (
                  SELECT 1 FROM shifts s WHERE s.fiscal_register_id = fiscal_registers.id);
            """;
        command.Parameters.AddWithValue("$company_id", companyId);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Partial update of exchange state. Each null argument binds NULL, and COALESCE then keeps the
    /// stored value, so this method cannot set a column to NULL. Example: SaveRegistrarExchange(id,
    /// nextLocalNum: 5) changes only next_local_num. An unknown id updates nothing and raises no
    /// error.
    /// </summary>
    public void SaveRegistrarExchange(
        string registrarId,
        string? stateJson = null,
        string? objectsJson = null,
        long? nextLocalNum = null,
        long? nextOfflineSequence = null,
        string? offlineSessionId = null,
        string? offlineSeed = null,
        bool? testing = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE fiscal_registers
            SET state_json = COALESCE($state_json, state_json),
                objects_json = COALESCE($objects_json, objects_json),
                next_local_num = COALESCE($next_local_num, next_local_num),
                offline_sequence = COALESCE($offline_sequence, offline_sequence),
                offline_session_id = COALESCE($session_id, offline_session_id),
                offline_seed = COALESCE($seed, offline_seed),
                testing = COALESCE($testing, testing)
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$state_json", (object?)stateJson ?? DBNull.Value);
        command.Parameters.AddWithValue("$objects_json", (object?)objectsJson ?? DBNull.Value);
        command.Parameters.AddWithValue("$next_local_num", (object?)nextLocalNum ?? DBNull.Value);
        command.Parameters.AddWithValue("$offline_sequence", (object?)nextOfflineSequence ?? DBNull.Value);
        command.Parameters.AddWithValue("$session_id", (object?)offlineSessionId ?? DBNull.Value);
        command.Parameters.AddWithValue("$seed", (object?)offlineSeed ?? DBNull.Value);
        // Maps true to 1, false to 0 and null to DBNull, which leaves testing unchanged.
        command.Parameters.AddWithValue("$testing", testing is null ? DBNull.Value : testing.Value ? 1 : 0);
        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Starts a licence session by overwriting any earlier session id. It resets the state to
    /// 'unknown', the grace counter to 0 and the status and payment URL to NULL. Later calls that
    /// carry the replaced id match no row.
    /// </summary>
    public void BeginLicenseSession(string registrarId, string sessionId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE fiscal_registers
            SET license_session_id = $session_id,
                license_state = 'unknown',
                license_operations_used = 0,
                license_status = NULL,
                license_payment_url = NULL
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$session_id", sessionId);
        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Grants one grace operation while the licence answer is still 'unknown' for this session. The
    /// guard and the increment sit in a single UPDATE, so two callers cannot both pass the same
    /// last slot. Example with maximumOperations 3: calls seeing counts 0, 1 and 2 return true and
    /// leave 3, and the fourth call returns false. It also returns false once the state is settled,
    /// after the session id changes, or when maximumOperations is 0 or less on a fresh session.
    /// </summary>
    public bool TryConsumeLicenseGraceOperation(string registrarId, string sessionId, int maximumOperations)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE fiscal_registers
            SET license_operations_used = license_operations_used + 1
            WHERE id = $id
              AND license_session_id = $session_id
              AND license_state = 'unknown'
              AND license_operations_used < $maximum_operations;
            """;
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$session_id", sessionId);
        command.Parameters.AddWithValue("$maximum_operations", maximumOperations);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Records the licence result only for the current session and only from 'unknown'. A late
    /// answer for a replaced session, or a second answer after the result is settled, returns
    /// false. With offlineAllowed (the check that lets an offline register go online again), a
    /// 'denied' result may be replaced, but an 'allowed' one never is.
    /// </summary>
    public bool CompleteLicenseCheck(
        string registrarId,
        string sessionId,
        bool success,
        string? status,
        string? paymentUrl,
        bool offlineAllowed = false)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE fiscal_registers
            SET license_state = $state,
                license_status = $status,
                license_payment_url = $payment_url
            WHERE id = $id
              AND license_session_id = $session_id
              AND (license_state = 'unknown'
                   OR ($refresh_denied = 1 AND license_state = 'denied'));
            """;
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$session_id", sessionId);
        // The boolean outcome becomes 'allowed' or 'denied'. Status and payment URL are
        // overwritten, and a null argument clears them.
        command.Parameters.AddWithValue("$state", success ? "allowed" : "denied");
        command.Parameters.AddWithValue("$status", (object?)status ?? DBNull.Value);
        command.Parameters.AddWithValue("$payment_url", (object?)paymentUrl ?? DBNull.Value);
        // Only offlineAllowed enables the second WHERE branch that lets a 'denied' state be
        // replaced.
        command.Parameters.AddWithValue("$refresh_denied", offlineAllowed ? 1 : 0);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Clears the session id and resets the licence columns to their starting values. Any in-flight
    /// TryConsumeLicenseGraceOperation or CompleteLicenseCheck for the old session then updates no
    /// row and returns false.
    /// </summary>
    public void EndLicenseSession(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE fiscal_registers
            SET license_session_id = NULL,
                license_state = 'unknown',
                license_operations_used = 0,
                license_status = NULL,
                license_payment_url = NULL
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", registrarId);
        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets the manual offline flag and work_mode together. offline_started_at_utc is always
    /// replaced, with NULL when startedAtUtc is omitted. When going offline, the chain start is
    /// chainStartedAtUtc if given. Otherwise it keeps the stored chain start if the register was
    /// already offline, and falls back to startedAtUtc. Going online clears it. SQLite evaluates
    /// every SET expression against the row as it was before the update, so the CASE reads the
    /// previous manual_offline. Example: a register already offline with chain T1, called with
    /// started T2, keeps chain T1; from online it gets chain T2.
    /// </summary>
    public void SetManualOffline(
        string registrarId,
        bool offline,
        string? startedAtUtc = null,
        string? chainStartedAtUtc = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE fiscal_registers
            SET manual_offline = $offline,
                work_mode = $mode,
            offline_started_at_utc = $started,
            offline_chain_started_at_utc = CASE
                WHEN $offline = 1 THEN COALESCE(
                    $chain,
                    CASE WHEN manual_offline = 1 THEN offline_chain_started_at_utc END,
                    $started)
                ELSE NULL
            END
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$offline", offline ? 1 : 0);
        command.Parameters.AddWithValue("$mode", offline ? "offline" : "online");
        command.Parameters.AddWithValue("$started", (object?)startedAtUtc ?? DBNull.Value);
        command.Parameters.AddWithValue("$chain", (object?)chainStartedAtUtc ?? DBNull.Value);
        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds an offline interval to a per-key running total and returns the register to online,
    /// clearing both offline start times. The CASE compares against the stored key before it is
    /// overwritten, because SQLite evaluates SET against the old row. Example: key K holding 100
    /// plus 50 seconds under K gives 150, while the same 50 under a different key gives 50.
    /// </summary>
    public void AddOfflineDuration(string registrarId, long seconds, string monthKey)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE fiscal_registers
            SET offline_month_key = $month,
                offline_month_seconds = CASE WHEN offline_month_key = $month THEN offline_month_seconds ELSE 0 END + $seconds,
                offline_started_at_utc = NULL,
            offline_chain_started_at_utc = NULL,
            manual_offline = 0,
            work_mode = 'online'
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$month", monthKey);
        command.Parameters.AddWithValue("$seconds", seconds);
        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Hands out the current order number and offline sequence and stores both plus one. Values
    /// below 1 are raised to 1 first. Example: stored 0 and 7 return (1, 7) and store 2 and 8. An
    /// unknown id throws FiscalRequestException with 409.
    /// </summary>
    public (long OrderNumber, long OfflineSequence) AllocateOfflineNumbers(string registrarId)
    {
        using var connection = Open();
        // The transaction makes the read and the increment commit together. If the method throws
        // before Commit, disposing the transaction rolls it back and the counters stay as they
        // were.
        using var transaction = connection.BeginTransaction();

        long orderNumber;
        long offlineSequence;

        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT next_local_num, offline_sequence FROM fiscal_registers WHERE id = $id;";
            select.Parameters.AddWithValue("$id", registrarId);
            using var reader = select.ExecuteReader();
            if (!reader.Read())
                throw new FiscalRequestException(409, "ПРРО не знайдено.");
            // Math.Max clamps zero or negative stored counters, so numbering starts at 1.
            orderNumber = Math.Max(1, reader.GetInt64(0));
            offlineSequence = Math.Max(1, reader.GetInt64(1));
        }

        using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText =
                """
                UPDATE fiscal_registers
                SET next_local_num = $next_local_num, offline_sequence = $offline_sequence
                WHERE id = $id;
                """;
            update.Parameters.AddWithValue("$id", registrarId);
            update.Parameters.AddWithValue("$next_local_num", orderNumber + 1);
            update.Parameters.AddWithValue("$offline_sequence", offlineSequence + 1);
            _ = update.ExecuteNonQuery();
        }

        // The pair is returned only after the increment is committed.
        transaction.Commit();
        return (orderNumber, offlineSequence);
    }

    /// <summary>
    /// Compare-and-set rollback of AllocateOfflineNumbers. The counters are rewound only while they
    /// still equal the given pair plus one, which means no allocation happened in between. Example:
    /// after an allocation of (5, 9) stored 6 and 10, Restore(5, 9) writes 5 and 9 and returns
    /// true. If a later allocation has moved them to 7 and 11, it returns false and changes
    /// nothing.
    /// </summary>
    public bool RestoreOfflineNumbers(string registrarId, long orderNumber, long offlineSequence)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE fiscal_registers
            SET next_local_num = $order_number, offline_sequence = $offline_sequence
            WHERE id = $id
              AND next_local_num = $order_number + 1
              AND offline_sequence = $offline_sequence + 1;
            """;
        command.Parameters.AddWithValue("$id", registrarId);
        command.Parameters.AddWithValue("$order_number", orderNumber);
        command.Parameters.AddWithValue("$offline_sequence", offlineSequence);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Returns the payload hash of the register's newest hash-participating document created
    /// strictly after its latest 'offline-begin' document. The offline-begin row itself is excluded
    /// because its created_at_utc is not greater than itself. With no offline-begin document,
    /// COALESCE yields '' and any non-empty created_at_utc compares greater, so all of the
    /// register's participating documents qualify.
    /// </summary>
    public string? GetPreviousOfflineHash(string registrarId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT payload_sha256
            FROM fiscal_documents
            WHERE fiscal_register_id = $id
              AND participates_in_hash = 1
              AND created_at_utc > COALESCE((
                    SELECT MAX(created_at_utc) FROM fiscal_documents
                    WHERE fiscal_register_id = $id AND document_type = 'offline-begin'), '')
            ORDER BY created_at_utc DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$id", registrarId);
        // ExecuteScalar gives null when no row matches and DBNull for a NULL hash. The as string
        // cast turns both into null.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Reads the 33 columns of the registrar SELECT in order. NULL text columns come back as null.
    /// </summary>
    private static FiscalRegistrarRecord ReadRegistrar(SqliteDataReader reader)
    {
        // The null-forgiving operators on Text calls only silence compiler warnings. These fields
        // can still receive null at run time.
        string? Text(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        // Flag columns become true only when their value equals 1. Ordinal 26 is the certificate
        // file name from the COALESCE and can be null. License_operations_used at ordinal 29 is
        // read as a 32-bit integer. The positions must match the column list in all four SELECTs,
        // so adding a column means changing every query and this constructor call together.
        return new FiscalRegistrarRecord(
            reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
            reader.GetString(5), reader.GetString(6), reader.GetString(7),
            reader.GetString(8), reader.GetString(9), Text(10)!, reader.GetInt64(11),
            reader.GetInt64(12) == 1, reader.GetInt64(13), reader.GetInt64(14), Text(15)!,
            Text(16)!, reader.GetString(17), reader.GetInt64(18) == 1, reader.GetInt64(19) == 1,
            reader.GetInt64(20) == 1, Text(21)!, Text(22)!, Text(23)!,
            reader.GetInt64(24), Text(25)!, Text(26)!,
            Text(27)!, reader.GetString(28), reader.GetInt32(29),
            Text(30)!, Text(31)!, Text(32)!);
    }
}
