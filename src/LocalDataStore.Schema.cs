/*
 * Brings the local SQLite database up to the schema this build expects. Initialize opens one
 * connection, switches it to write-ahead logging and makes sure the schema_migrations ledger
 * exists. It then reads the highest recorded step and applies every later step in ascending order.
 * Each step runs in its own transaction and writes its number into schema_migrations inside that
 * same transaction, so a step either lands whole with its ledger row or leaves nothing and is
 * tried again on the next call. The local version carries progress between steps and reaches
 * SchemaVersion only at the end. Several steps also rewrite existing rows, such as document dates,
 * check totals, username claims and shift import keys.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class LocalDataStore
{
    public void Initialize()
    {
        // Every step shares this one connection, which is disposed when Initialize returns or
        // throws. The steps run one after another on it, never in parallel.
        using var connection = Open();
        // This is set before any transaction is opened. SQLite stores write-ahead logging mode in
        // the database file itself, so the mode stays after this connection closes.
        Execute(connection, "PRAGMA journal_mode=WAL;");
        // IF NOT EXISTS lets this run against both a new and an existing file. On a new file the
        // ledger starts empty, and the query below reads that as version 0.
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS schema_migrations (
                version INTEGER NOT NULL PRIMARY KEY,
                applied_at_utc TEXT NOT NULL
            );
            """);
        using (var versionCommand = connection.CreateCommand())
        {
            // MAX over an empty ledger yields NULL, and COALESCE turns it into 0, so a brand-new
            // database runs every step from the first. SQLite hands the value back as a 64-bit
            // integer, which Convert.ToInt32 narrows.
            versionCommand.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_migrations;";
            var version = Convert.ToInt32(versionCommand.ExecuteScalar());
            // A file stamped by a newer build is refused before any step touches it. For example,
            // a stored version one above CurrentSchemaVersion throws here, and nothing is altered.
            if (version > CurrentSchemaVersion)
                throw new InvalidOperationException(
                    $"Database schema version {version} is newer than this application supports ({CurrentSchemaVersion}).");
            if (version < 1)
            {
                // If the command below throws, the using disposes the uncommitted transaction.
                // That rolls back every table and index created so far, together with the ledger
                // row, so the next call starts this step from scratch.
                using var transaction = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The whole base schema is one multi-statement command, and the single
                // $applied_at_utc parameter is used only by the closing INSERT. tax_id must be 8
                // or 10 characters, so a 9-character value fails the CHECK. Tax ids are unique per
                // owner, not across owners. Registers, operators, register access and certificates
                // cascade away with their company. Shifts, documents and outbox events use
                // RESTRICT, so while foreign keys are enforced a company or register that still
                // has any of them cannot be deleted.
                command.CommandText = """
                    CREATE TABLE companies (
                        id TEXT NOT NULL PRIMARY KEY,
                        owner_identity_id TEXT NOT NULL,
                        tax_id TEXT NOT NULL CHECK (length(tax_id) IN (8, 10)),
                        legal_name TEXT NOT NULL,
                        created_at_utc TEXT NOT NULL,
                        UNIQUE (owner_identity_id, tax_id)
                    );

                    CREATE TABLE fiscal_registers (
                        id TEXT NOT NULL PRIMARY KEY,
                        company_id TEXT NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
                        fiscal_number TEXT NOT NULL,
                        work_mode TEXT NOT NULL DEFAULT 'online',
                        created_at_utc TEXT NOT NULL,
                        UNIQUE (company_id, fiscal_number)
                    );

                    CREATE TABLE cashier_users (
                        id TEXT NOT NULL PRIMARY KEY,
                        company_id TEXT NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
                        username TEXT NOT NULL,
                        password_hash BLOB NOT NULL,
                        password_salt BLOB NOT NULL,
                        role TEXT NOT NULL,
                        is_enabled INTEGER NOT NULL DEFAULT 1 CHECK (is_enabled IN (0, 1)),
                        created_at_utc TEXT NOT NULL,
                        UNIQUE (company_id, username)
                    );

                    CREATE TABLE cashier_register_access (
                        cashier_user_id TEXT NOT NULL REFERENCES cashier_users(id) ON DELETE CASCADE,
                        fiscal_register_id TEXT NOT NULL REFERENCES fiscal_registers(id) ON DELETE CASCADE,
                        PRIMARY KEY (cashier_user_id, fiscal_register_id)
                    );

                    CREATE TABLE certificate_metadata (
                        id TEXT NOT NULL PRIMARY KEY,
                        company_id TEXT NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
                        serial_number TEXT NOT NULL,
                        relative_file_name TEXT NOT NULL,
                        expires_at_utc TEXT,
                        created_at_utc TEXT NOT NULL,
                        UNIQUE (company_id, serial_number)
                    );

                    CREATE TABLE shifts (
                        id TEXT NOT NULL PRIMARY KEY,
                        company_id TEXT NOT NULL REFERENCES companies(id) ON DELETE RESTRICT,
                        fiscal_register_id TEXT NOT NULL REFERENCES fiscal_registers(id) ON DELETE RESTRICT,
                        fiscal_shift_number TEXT,
                        state TEXT NOT NULL,
                        opened_at_utc TEXT NOT NULL,
                        closed_at_utc TEXT
                    );

                    CREATE TABLE fiscal_documents (
                        id TEXT NOT NULL PRIMARY KEY,
                        company_id TEXT NOT NULL REFERENCES companies(id) ON DELETE RESTRICT,
                        fiscal_register_id TEXT NOT NULL REFERENCES fiscal_registers(id) ON DELETE RESTRICT,
                        shift_id TEXT REFERENCES shifts(id) ON DELETE RESTRICT,
                        document_type TEXT NOT NULL,
                        payload BLOB NOT NULL,
                        payload_sha256 TEXT NOT NULL,
                        previous_document_hash TEXT,
                        delivery_status TEXT NOT NULL,
                        fiscal_number TEXT,
                        created_at_utc TEXT NOT NULL,
                        acknowledged_at_utc TEXT
                    );

                    CREATE TABLE integration_outbox (
                        event_id TEXT NOT NULL PRIMARY KEY,
                        company_id TEXT NOT NULL REFERENCES companies(id) ON DELETE RESTRICT,
                        event_type TEXT NOT NULL,
                        payload_json TEXT NOT NULL,
                        status TEXT NOT NULL,
                        attempts INTEGER NOT NULL DEFAULT 0,
                        next_attempt_at_utc TEXT,
                        created_at_utc TEXT NOT NULL,
                        last_error TEXT
                    );

                    CREATE INDEX ix_companies_owner ON companies(owner_identity_id);
                    CREATE INDEX ix_registers_company ON fiscal_registers(company_id);
                    CREATE INDEX ix_cashiers_company ON cashier_users(company_id);
                    CREATE INDEX ix_shifts_register_opened ON shifts(fiscal_register_id, opened_at_utc);
                    CREATE INDEX ix_documents_register_created ON fiscal_documents(fiscal_register_id, created_at_utc);
                    CREATE INDEX ix_documents_delivery ON fiscal_documents(delivery_status, created_at_utc);
                    CREATE INDEX ix_outbox_status_attempt ON integration_outbox(status, next_attempt_at_utc);

                    INSERT INTO schema_migrations(version, applied_at_utc)
                    VALUES (1, $applied_at_utc);
                    """;
                // The "O" format writes a DateTimeOffset as ISO 8601 with seven fractional digits
                // and a +00:00 offset. Because every value has the same length and offset, text
                // order matches time order.
                command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                command.ExecuteNonQuery();
                transaction.Commit();
                // Advancing the local copy lets the following `version < n` checks treat this step
                // as done without reading the ledger again.
                version = 1;
            }

            if (version < 2)
            {
                using var transaction = connection.BeginTransaction();
                // SQLite will not add a NOT NULL column without a non-null default, which is why
                // each NOT NULL column here carries one. Existing rows take those defaults, so
                // every existing register starts with next_local_num 1, offline_sequence 1,
                // cash_desk_num 1 and is_active 0. Each ALTER is its own command on the shared
                // transaction, so a failure in any one undoes the whole list.
                foreach (var statement in new[]
                {
                    "ALTER TABLE fiscal_registers ADD COLUMN point_name TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE fiscal_registers ADD COLUMN point_address TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE fiscal_registers ADD COLUMN registrar_name TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE fiscal_registers ADD COLUMN org_name TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE fiscal_registers ADD COLUMN tin TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE fiscal_registers ADD COLUMN ipn TEXT;",
                    "ALTER TABLE fiscal_registers ADD COLUMN cash_desk_num INTEGER NOT NULL DEFAULT 1;",
                    "ALTER TABLE fiscal_registers ADD COLUMN is_active INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE fiscal_registers ADD COLUMN next_local_num INTEGER NOT NULL DEFAULT 1;",
                    "ALTER TABLE fiscal_registers ADD COLUMN offline_sequence INTEGER NOT NULL DEFAULT 1;",
                    "ALTER TABLE fiscal_registers ADD COLUMN offline_session_id TEXT;",
                    "ALTER TABLE fiscal_registers ADD COLUMN offline_seed TEXT;",
                    "ALTER TABLE fiscal_registers ADD COLUMN cashier_name TEXT NOT NULL DEFAULT '';",
                    "ALTER TABLE fiscal_registers ADD COLUMN testing INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE fiscal_registers ADD COLUMN manual_offline INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE fiscal_registers ADD COLUMN closed INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE fiscal_registers ADD COLUMN state_json TEXT;",
                    "ALTER TABLE fiscal_registers ADD COLUMN objects_json TEXT;",
                    "ALTER TABLE fiscal_registers ADD COLUMN offline_started_at_utc TEXT;",
                    "ALTER TABLE fiscal_registers ADD COLUMN offline_month_key TEXT;",
                    "ALTER TABLE fiscal_registers ADD COLUMN offline_month_seconds INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE fiscal_documents ADD COLUMN local_number INTEGER;",
                    "ALTER TABLE fiscal_documents ADD COLUMN offline_sequence INTEGER;",
                    "ALTER TABLE fiscal_documents ADD COLUMN offline_fiscal_number TEXT;",
                    "ALTER TABLE fiscal_documents ADD COLUMN signed_payload BLOB;",
                    "ALTER TABLE fiscal_documents ADD COLUMN participates_in_hash INTEGER NOT NULL DEFAULT 0;"
                })
                    Execute(connection, transaction, statement);

                // The ledger row joins the same transaction as the ALTERs. If the commit never
                // happens, neither the columns nor the row exist, and a rerun does not meet
                // columns that were already added.
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // version is the ledger's primary key, so recording the same step twice would
                    // fail instead of adding a second row.
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (2, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                // Only after this commit is step 2 durable. Any exception before it discards both
                // the columns and the ledger row.
                transaction.Commit();
                version = 2;
            }

            // v3: link each cashier operator to a certificate and a fiscal
            // register.
            if (version < 3)
            {
                using var transaction = connection.BeginTransaction();
                // Both columns are plain TEXT with no REFERENCES clause. The database therefore
                // does not check that the certificate or register exists, and deleting either
                // leaves the stored id in place.
                Execute(connection, transaction, "ALTER TABLE cashier_users ADD COLUMN certificate_id TEXT;");
                Execute(connection, transaction, "ALTER TABLE cashier_users ADD COLUMN fiscal_register_id TEXT;");
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (3, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 3;
            }

            // v4: promote the document and shift columns the listings filter
            // and sort on, then backfill document dates and check totals.
            if (version < 4)
            {
                using var transaction = connection.BeginTransaction();
                // source defaults to 'local' on both tables, so every existing document and shift
                // is marked local. The final UPDATE copies created_at_utc into doc_date_utc
                // wherever it is still NULL. Because every existing row has NULL in the new
                // column, all existing documents get their creation time as the document date.
                foreach (var statement in new[]
                {
                    "ALTER TABLE fiscal_documents ADD COLUMN source TEXT NOT NULL DEFAULT 'local';",
                    "ALTER TABLE fiscal_documents ADD COLUMN doc_class TEXT;",
                    "ALTER TABLE fiscal_documents ADD COLUMN check_doc_type TEXT;",
                    "ALTER TABLE fiscal_documents ADD COLUMN check_doc_subtype TEXT;",
                    "ALTER TABLE fiscal_documents ADD COLUMN doc_date_utc TEXT;",
                    "ALTER TABLE fiscal_documents ADD COLUMN total_sum TEXT;",
                    "ALTER TABLE fiscal_documents ADD COLUMN revoked INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE fiscal_documents ADD COLUMN storned INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE fiscal_documents ADD COLUMN dps_shift_id TEXT;",
                    "ALTER TABLE shifts ADD COLUMN source TEXT NOT NULL DEFAULT 'local';",
                    "ALTER TABLE shifts ADD COLUMN dps_shift_id TEXT;",
                    "ALTER TABLE shifts ADD COLUMN open_shift_fiscal_num TEXT;",
                    "ALTER TABLE shifts ADD COLUMN close_shift_fiscal_num TEXT;",
                    "ALTER TABLE shifts ADD COLUMN z_rep_fiscal_num TEXT;",
                    "ALTER TABLE shifts ADD COLUMN open_name TEXT;",
                    "ALTER TABLE shifts ADD COLUMN close_name TEXT;",
                    "ALTER TABLE shifts ADD COLUMN testing INTEGER NOT NULL DEFAULT 0;",
                    "CREATE INDEX ix_documents_register_fiscal_number ON fiscal_documents(fiscal_register_id, fiscal_number);",
                    "CREATE INDEX ix_documents_register_doc_date ON fiscal_documents(fiscal_register_id, doc_date_utc);",
                    "CREATE INDEX ix_shifts_register_dps_id ON shifts(fiscal_register_id, dps_shift_id);",
                    "UPDATE fiscal_documents SET doc_date_utc = created_at_utc WHERE doc_date_utc IS NULL;"
                })
                    Execute(connection, transaction, statement);

                // Check totals are read from the CHECKTOTAL/SUM element of the
                // stored payload, with or without a namespace prefix.
                using (var rows = connection.CreateCommand())
                {
                    // The reader shares the step's transaction, so it sees the columns just added.
                    // Only documents still lacking a total are read, and the zrep and xrep types
                    // are skipped entirely.
                    rows.Transaction = transaction;
                    rows.CommandText = """
                        SELECT id, payload FROM fiscal_documents
                        WHERE total_sum IS NULL AND document_type NOT IN ('zrep', 'xrep');
                        """;
                    // Ids and totals are gathered first. The updates then run after the reader has
                    // been disposed, rather than while it is still walking fiscal_documents.
                    var found = new List<(string Id, string? Total)>();
                    using (var reader = rows.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Decode turns the stored payload bytes into the text the pattern
                            // below searches.
                            var xml = DpsFiscalClient.Decode((byte[])reader[1]);
                            // The pattern finds a CHECKTOTAL opening tag with an optional prefix
                            // such as "ns:" and any attributes. It then lazily takes the nearest
                            // following SUM element and captures a number with an optional sign
                            // and either '.' or ',' as the decimal separator. IgnoreCase lets
                            // lower-case tag names match too.
                            var match = System.Text.RegularExpressions.Regex.Match(
                                xml,
                                @"<(?:[A-Za-z0-9_]+:)?CHECKTOTAL\b[^>]*>[\s\S]*?<(?:[A-Za-z0-9_]+:)?SUM\b[^>]*>\s*([-+]?\d+(?:[.,]\d+)?)\s*</(?:[A-Za-z0-9_]+:)?SUM\s*>",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            // Worked example: "<c:SUM> -12,50 </c:SUM>" captures "-12,50". The
                            // comma becomes a dot, giving "-12.50", which parses with the
                            // invariant culture to -12.50 and is stored as "-12.50", since decimal
                            // keeps both fraction digits. A missing match or unparseable text
                            // records null instead.
                            found.Add((reader.GetString(0), match.Success
                                && decimal.TryParse(match.Groups[1].Value.Replace(',', '.'),
                                    System.Globalization.NumberStyles.Number,
                                    System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                                    ? parsed.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                    : null));
                        }
                    }
                    foreach (var (id, total) in found)
                    {
                        // Documents without a total are skipped and keep NULL in total_sum, which
                        // leaves them matching the WHERE clause of the later re-extraction step.
                        if (total is null) continue;
                        // Each document gets its own parameterized UPDATE on the step's
                        // transaction, keyed by its id.
                        using var update = connection.CreateCommand();
                        update.Transaction = transaction;
                        update.CommandText = "UPDATE fiscal_documents SET total_sum = $sum WHERE id = $id;";
                        update.Parameters.AddWithValue("$id", id);
                        update.Parameters.AddWithValue("$sum", total);
                        update.ExecuteNonQuery();
                    }
                }

                // This ledger row, the new columns, the date backfill and the extracted totals all
                // commit together or not at all.
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (4, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 4;
            }

            // v5: per-company tax code letters. Each code carries a tax type
            // and rate; compound codes reference their components in order.
            if (version < 5)
            {
                // company_tax_codes holds one row per letter per company, and letter must be
                // exactly one character. The rate CHECK ties rate to type: noVat and compound
                // codes must have rate 0, while vat and excise must stay within 0 to 100. So vat
                // 20 passes, vat 120 fails, and compound 5 fails. UNIQUE (id, company_id,
                // tax_type) adds nothing to the primary key on its own, but it gives the composite
                // foreign keys below a unique parent key to point at.
                using var transaction = connection.BeginTransaction();
                // Both component foreign keys share company_id, so a compound code and its parts
                // must belong to the same company. group_type is fixed to 'compound', so the group
                // key can only match compound codes. component_type excludes 'compound', so
                // compounds cannot nest. component_order is 0 or 1 and unique per group, allowing
                // at most two ordered parts, and a code cannot list itself. Deleting a compound
                // removes its component rows, while deleting a code still used as a component is
                // rejected.
                foreach (var statement in new[]
                {
                    """
                    CREATE TABLE company_tax_codes (
                        id TEXT NOT NULL PRIMARY KEY,
                        company_id TEXT NOT NULL REFERENCES companies(id) ON DELETE CASCADE,
                        letter TEXT NOT NULL CHECK (length(letter) = 1),
                        tax_type TEXT NOT NULL CHECK (tax_type IN ('noVat', 'vat', 'excise', 'compound')),
                        rate REAL NOT NULL CHECK (
                            (tax_type IN ('noVat', 'compound') AND rate = 0)
                            OR (tax_type IN ('vat', 'excise') AND rate >= 0 AND rate <= 100)
                        ),
                        UNIQUE (company_id, letter),
                        UNIQUE (id, company_id, tax_type)
                    );
                    """,
                    """
                    CREATE TABLE company_tax_code_components (
                        group_tax_code_id TEXT NOT NULL,
                        company_id TEXT NOT NULL,
                        group_type TEXT NOT NULL DEFAULT 'compound' CHECK (group_type = 'compound'),
                        component_tax_code_id TEXT NOT NULL,
                        component_type TEXT NOT NULL CHECK (component_type IN ('noVat', 'vat', 'excise')),
                        component_order INTEGER NOT NULL CHECK (component_order IN (0, 1)),
                        PRIMARY KEY (group_tax_code_id, component_tax_code_id),
                        UNIQUE (group_tax_code_id, component_order),
                        CHECK (group_tax_code_id <> component_tax_code_id),
                        FOREIGN KEY (group_tax_code_id, company_id, group_type)
                            REFERENCES company_tax_codes(id, company_id, tax_type) ON DELETE CASCADE,
                        FOREIGN KEY (component_tax_code_id, company_id, component_type)
                            REFERENCES company_tax_codes(id, company_id, tax_type) ON DELETE RESTRICT
                    );
                    """,
                    "CREATE INDEX ix_company_tax_codes_company ON company_tax_codes(company_id, letter);",
                    "CREATE INDEX ix_company_tax_code_components_component ON company_tax_code_components(component_tax_code_id);"
                })
                    Execute(connection, transaction, statement);

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (5, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 5;
            }

            // v6: per-register license metadata.
            if (version < 6)
            {
                using var transaction = connection.BeginTransaction();
                // Existing registers get license_state 'unknown' and license_operations_used 0.
                // The session id, status and payment link stay NULL until set.
                foreach (var statement in new[]
                {
                    "ALTER TABLE fiscal_registers ADD COLUMN license_session_id TEXT;",
                    "ALTER TABLE fiscal_registers ADD COLUMN license_state TEXT NOT NULL DEFAULT 'unknown';",
                    "ALTER TABLE fiscal_registers ADD COLUMN license_operations_used INTEGER NOT NULL DEFAULT 0;",
                    "ALTER TABLE fiscal_registers ADD COLUMN license_status TEXT;",
                    "ALTER TABLE fiscal_registers ADD COLUMN license_payment_url TEXT;"
                })
                    Execute(connection, transaction, statement);

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (6, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 6;
            }

            // v7: the certificate holder's full name stored on the operator.
            if (version < 7)
            {
                using var transaction = connection.BeginTransaction();
                // NOT NULL with DEFAULT '' fills every existing operator with an empty holder name
                // instead of rejecting the ALTER.
                Execute(connection, transaction, "ALTER TABLE cashier_users ADD COLUMN holder_name TEXT NOT NULL DEFAULT '';");

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (7, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 7;
            }

            // v8: re-extract the check totals that are still missing.
            if (version < 8)
            {
                // This step reads and updates inside one transaction, so its ledger row is written
                // only if every extracted total is stored.
                using var transaction = connection.BeginTransaction();
                var found = new List<(string Id, string? Total)>();
                using (var rows = connection.CreateCommand())
                {
                    rows.Transaction = transaction;
                    rows.CommandText = """
                        SELECT id, payload FROM fiscal_documents
                        WHERE total_sum IS NULL AND document_type NOT IN ('zrep', 'xrep');
                        """;
                    // The reader is disposed when this block closes, before any UPDATE in the loop
                    // below runs.
                    using var reader = rows.ExecuteReader();
                    while (reader.Read())
                    {
                        // ReadCheckTotal returns null when it finds no total, and only non-null
                        // results are kept. Formatting with the invariant culture always writes
                        // '.' as the decimal separator, whatever the machine's culture.
                        if (DpsFiscalProtocol.ReadCheckTotal((byte[])reader[1]) is { } sum)
                            found.Add((reader.GetString(0), sum.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    }
                }
                // Because only found totals were collected, every id here gets a value. Documents
                // where nothing was found keep NULL.
                foreach (var (id, total) in found)
                {
                    using var update = connection.CreateCommand();
                    update.Transaction = transaction;
                    update.CommandText = "UPDATE fiscal_documents SET total_sum = $sum WHERE id = $id;";
                    update.Parameters.AddWithValue("$id", id);
                    update.Parameters.AddWithValue("$sum", total);
                    update.ExecuteNonQuery();
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (8, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 8;
            }

            // v9: drop the source/revoked/storned columns from
            // fiscal_documents where they still exist.
            if (version < 9)
            {
                using var transaction = connection.BeginTransaction();
                // The three names come from this fixed array. They are concatenated into the SQL
                // because a column name cannot be bound as a parameter.
                foreach (var column in new[] { "source", "revoked", "storned" })
                {
                    using var columnExists = connection.CreateCommand();
                    columnExists.Transaction = transaction;
                    columnExists.CommandText = """
                        SELECT COUNT(*) FROM pragma_table_info('fiscal_documents') WHERE name = $name;
                        """;
                    columnExists.Parameters.AddWithValue("$name", column);
                    // A count of 0 skips the DROP, so the step completes whichever of the three
                    // columns are present.
                    if (Convert.ToInt32(columnExists.ExecuteScalar()) > 0)
                    {
                        Execute(connection, transaction,
                            "ALTER TABLE fiscal_documents DROP COLUMN " + column + ";");
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (9, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 9;
            }

            // v10: document-by-shift and outbox-by-company indexes, then
            // refreshed planner statistics.
            if (version < 10)
            {
                using var transaction = connection.BeginTransaction();
                // ANALYZE runs last, inside the same transaction, so the refreshed planner
                // statistics already cover the two indexes just created.
                foreach (var statement in new[]
                {
                    "CREATE INDEX ix_documents_shift ON fiscal_documents(shift_id);",
                    "CREATE INDEX ix_outbox_company_status ON integration_outbox(company_id, status);",
                    "ANALYZE;"
                })
                    Execute(connection, transaction, statement);

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (10, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 10;
            }

            // v11: the automatic cash withdrawal company setting as a
            // boolean column.
            if (version < 11)
            {
                using var transaction = connection.BeginTransaction();
                // SQLite accepts a CHECK on an added column. Existing companies take 0, and only 0
                // or 1 can be stored afterwards.
                Execute(connection, transaction,
                    "ALTER TABLE companies ADD COLUMN automatic_cash_withdrawal INTEGER NOT NULL DEFAULT 0 CHECK (automatic_cash_withdrawal IN (0, 1));");

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (11, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 11;
            }

            // v12: install-wide exact-byte username uniqueness for cashiers,
            // kept by triggers and a claims table.
            if (version < 12)
            {
                // cashier_username_claims maps each claimed username to one operator, and BINARY
                // collation makes 'Anna' and 'anna' different keys. The backfill grants a claim
                // only to names held by exactly one operator across all companies, so a name
                // shared by two existing rows stays unclaimed. With one row per group, MIN(id) is
                // simply that row's id. The cascade drops a claim with its operator, and UNIQUE on
                // cashier_user_id allows one claim per operator. The byte-exact index serves the
                // triggers' lookups.
                using var transaction = connection.BeginTransaction();
                // The BEFORE triggers abort an insert, or a rename, whose name byte-matches any
                // other operator in any company. This is stricter than the per-company UNIQUE in
                // the base schema. The AFTER triggers keep claims in step: an insert claims its
                // name, a rename moves the claim, and a rename or delete offers the old name to
                // its last remaining holder. For example, existing rows A and B both named 'kasa'
                // have no claim; deleting A leaves B alone, so B gets it. INSERT OR IGNORE skips a
                // name already claimed.
                foreach (var statement in new[]
                {
                    """
                    CREATE TABLE cashier_username_claims (
                        username TEXT NOT NULL COLLATE BINARY PRIMARY KEY,
                        cashier_user_id TEXT NOT NULL UNIQUE REFERENCES cashier_users(id) ON DELETE CASCADE
                    );
                    """,
                    """
                    INSERT INTO cashier_username_claims(username, cashier_user_id)
                    SELECT username, MIN(id)
                    FROM cashier_users
                    GROUP BY username COLLATE BINARY
                    HAVING COUNT(*) = 1;
                    """,
                    "CREATE INDEX ix_cashiers_username ON cashier_users(username COLLATE BINARY);",
                    """
                    CREATE TRIGGER trg_cashier_username_insert
                    BEFORE INSERT ON cashier_users
                    WHEN EXISTS (SELECT 1 FROM cashier_users WHERE username = NEW.username COLLATE BINARY)
                    BEGIN
                        SELECT RAISE(ABORT, 'cashier username conflict');
                    END;
                    """,
                    """
                    CREATE TRIGGER trg_cashier_username_update
                    BEFORE UPDATE OF username ON cashier_users
                    WHEN EXISTS (
                          SELECT 1 FROM cashier_users
                          WHERE username = NEW.username COLLATE BINARY AND id <> OLD.id)
                    BEGIN
                        SELECT RAISE(ABORT, 'cashier username conflict');
                    END;
                    """,
                    """
                    CREATE TRIGGER trg_cashier_username_claim_insert
                    AFTER INSERT ON cashier_users
                    BEGIN
                        INSERT INTO cashier_username_claims(username, cashier_user_id)
                        VALUES (NEW.username, NEW.id);
                    END;
                    """,
                    """
                    CREATE TRIGGER trg_cashier_username_claim_update
                    AFTER UPDATE OF username ON cashier_users
                    WHEN NEW.username <> OLD.username
                    BEGIN
                        DELETE FROM cashier_username_claims WHERE cashier_user_id = OLD.id;
                        INSERT INTO cashier_username_claims(username, cashier_user_id)
                        VALUES (NEW.username, NEW.id);
                        INSERT OR IGNORE INTO cashier_username_claims(username, cashier_user_id)
                        SELECT username, MIN(id)
                        FROM cashier_users
                        WHERE username = OLD.username COLLATE BINARY
                        GROUP BY username COLLATE BINARY
                        HAVING COUNT(*) = 1;
                    END;
                    """,
                    """
                    CREATE TRIGGER trg_cashier_username_claim_delete
                    AFTER DELETE ON cashier_users
                    BEGIN
                        DELETE FROM cashier_username_claims WHERE cashier_user_id = OLD.id;
                        INSERT OR IGNORE INTO cashier_username_claims(username, cashier_user_id)
                        SELECT username, MIN(id)
                        FROM cashier_users
                        WHERE username = OLD.username COLLATE BINARY
                        GROUP BY username COLLATE BINARY
                        HAVING COUNT(*) = 1;
                    END;
                    """
                })
                    Execute(connection, transaction, statement);

                // The claims table, the backfilled claims, the index, all triggers and this ledger
                // row commit together. The triggers therefore never exist without the claims they
                // maintain.
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (12, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 12;
            }

            // v13: certificate issuer common name and holder name.
            if (version < 13)
            {
                using var transaction = connection.BeginTransaction();
                // Both columns are nullable, so existing certificate rows get NULL issuer and
                // holder names.
                Execute(connection, transaction, "ALTER TABLE certificate_metadata ADD COLUMN issuer_common_name TEXT;");
                Execute(connection, transaction, "ALTER TABLE certificate_metadata ADD COLUMN holder_name TEXT;");
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (13, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 13;
            }

            // v14: covering indexes for the paged list queries and
            // case-insensitive indexes for the fiscal-number prefix filters.
            if (version < 14)
            {
                using var transaction = connection.BeginTransaction();
                // Two indexes are replaced by forms that end in a descending date and then a
                // descending id. Newest-first listings ordered by date, with id breaking ties, can
                // then be read straight from the index. The NOCASE indexes on the fiscal number
                // columns let comparisons under that collation use an index. DROP INDEX IF EXISTS
                // keeps the step from failing when an old index is already gone.
                foreach (var statement in new[]
                {
                    "DROP INDEX IF EXISTS ix_documents_register_doc_date;",
                    "CREATE INDEX ix_documents_register_doc_date_id ON fiscal_documents(fiscal_register_id, doc_date_utc DESC, id DESC);",
                    "CREATE INDEX ix_documents_register_type_date_id ON fiscal_documents(fiscal_register_id, document_type, doc_date_utc DESC, id DESC);",
                    "CREATE INDEX ix_documents_register_fiscal_prefix ON fiscal_documents(fiscal_register_id, fiscal_number COLLATE NOCASE);",
                    "CREATE INDEX ix_documents_register_offline_fiscal_prefix ON fiscal_documents(fiscal_register_id, offline_fiscal_number COLLATE NOCASE);",
                    "DROP INDEX IF EXISTS ix_shifts_register_opened;",
                    "CREATE INDEX ix_shifts_register_opened_id ON shifts(fiscal_register_id, opened_at_utc DESC, id DESC);",
                    "CREATE INDEX ix_shifts_register_shift_number ON shifts(fiscal_register_id, fiscal_shift_number COLLATE NOCASE);",
                    "CREATE INDEX ix_shifts_register_open_number ON shifts(fiscal_register_id, open_shift_fiscal_num COLLATE NOCASE);",
                    "CREATE INDEX ix_shifts_register_close_number ON shifts(fiscal_register_id, close_shift_fiscal_num COLLATE NOCASE);",
                    "CREATE INDEX ix_shifts_register_z_report_number ON shifts(fiscal_register_id, z_rep_fiscal_num COLLATE NOCASE);"
                })
                    Execute(connection, transaction, statement);

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (14, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 14;
            }

            // v15: lifecycle of client-keyed fiscal operations per register
            // scope, with the stored response for repeated requests.
            if (version < 15)
            {
                using var transaction = connection.BeginTransaction();
                // The primary key allows one row per operation_key within a register_scope, so
                // repeating a key in the same scope cannot create a second row. Each row keeps the
                // SHA-256 of its request beside the key. status is limited to pending, completed
                // or failed. The response columns and error are nullable until there is something
                // to store. The updated_at_utc index lets rows be found by the time they last
                // changed.
                Execute(connection, transaction, """
                    CREATE TABLE maria_fiscal_operations (
                        register_scope TEXT NOT NULL,
                        operation_key TEXT NOT NULL,
                        request_sha256 TEXT NOT NULL,
                        status TEXT NOT NULL CHECK (status IN ('pending','completed','failed')),
                        response_status INTEGER NULL,
                        response_content_type TEXT NULL,
                        response_body BLOB NULL,
                        error TEXT NULL,
                        created_at_utc TEXT NOT NULL,
                        updated_at_utc TEXT NOT NULL,
                        PRIMARY KEY (register_scope, operation_key)
                    );
                    CREATE INDEX ix_maria_fiscal_operations_updated
                        ON maria_fiscal_operations(updated_at_utc);
                    """);

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (15, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 15;
            }

            // v16: the opening cash balance of each shift, per register.
            if (version < 16)
            {
                using var transaction = connection.BeginTransaction();
                // One balance is stored per register and opening time, held as TEXT, and it
                // disappears with its register through the cascade.
                Execute(connection, transaction, """
                    CREATE TABLE shift_opening_cash_balances (
                        fiscal_register_id TEXT NOT NULL REFERENCES fiscal_registers(id) ON DELETE CASCADE,
                        shift_opened_at_utc TEXT NOT NULL,
                        opening_cash_balance TEXT NOT NULL,
                        PRIMARY KEY (fiscal_register_id, shift_opened_at_utc)
                    );
                    """);

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (16, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 16;
            }

            // v17: rebuild the companies table with foreign key checks
            // switched off for the duration.
            if (version < 17)
            {
                // SQLite ignores a change to foreign_keys inside a transaction, so it is switched
                // before BeginTransaction. With enforcement off, DROP TABLE companies neither
                // deletes nor rejects the rows that refer to it. Once companies_v17 is renamed,
                // those references resolve to the new table by name.
                Execute(connection, "PRAGMA foreign_keys=OFF;");
                try
                {
                    using var transaction = connection.BeginTransaction();
                    // The rebuilt table holds exactly the six columns named in the copy and keeps
                    // the tax id length CHECK and the per-owner uniqueness. Dropping the old table
                    // also drops its index, which is why ix_companies_owner is created again on
                    // the renamed table.
                    Execute(connection, transaction, """
                        CREATE TABLE companies_v17 (
                            id TEXT NOT NULL PRIMARY KEY,
                            owner_identity_id TEXT NOT NULL,
                            tax_id TEXT NOT NULL CHECK (length(tax_id) IN (8, 10)),
                            legal_name TEXT NOT NULL,
                            created_at_utc TEXT NOT NULL,
                            automatic_cash_withdrawal INTEGER NOT NULL DEFAULT 0 CHECK (automatic_cash_withdrawal IN (0, 1)),
                            UNIQUE (owner_identity_id, tax_id)
                        );
                        INSERT INTO companies_v17(
                            id, owner_identity_id, tax_id, legal_name, created_at_utc, automatic_cash_withdrawal)
                        SELECT id, owner_identity_id, tax_id, legal_name, created_at_utc, automatic_cash_withdrawal
                        FROM companies;
                        DROP TABLE companies;
                        ALTER TABLE companies_v17 RENAME TO companies;
                        CREATE INDEX ix_companies_owner ON companies(owner_identity_id);
                        """);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (17, $applied_at_utc);";
                        command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                    version = 17;
                }
                finally
                {
                    // The finally turns enforcement back on whether the step committed or threw.
                    // It leaves foreign keys on for the rest of Initialize, whatever the setting
                    // was before.
                    Execute(connection, "PRAGMA foreign_keys=ON;");
                }
            }

            // v18: persist the start of the offline chain per register,
            // seeded from the offline start of registers in manual offline.
            if (version < 18)
            {
                using var transaction = connection.BeginTransaction();
                // The new column starts NULL on every register.
                Execute(connection, transaction,
                    "ALTER TABLE fiscal_registers ADD COLUMN offline_chain_started_at_utc TEXT;");
                // Only registers with manual_offline 1, a recorded offline start and no chain
                // start get a seed. For example, a manual-offline register whose
                // offline_started_at_utc is set copies that value, while all other registers keep
                // NULL.
                Execute(connection, transaction,
                    """
                    UPDATE fiscal_registers
                    SET offline_chain_started_at_utc = offline_started_at_utc
                    WHERE manual_offline = 1
                      AND offline_chain_started_at_utc IS NULL
                      AND offline_started_at_utc IS NOT NULL;
                    """);
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (18, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 18;
            }

            // v19: cached license state per fiscal register.
            if (version < 19)
            {
                using var transaction = connection.BeginTransaction();
                // registrar_id is both the primary key and a reference to fiscal_registers, so
                // each register has at most one cached license row, removed along with the
                // register. Every other column is nullable, so a row can hold partial state. IF
                // NOT EXISTS leaves an existing table as it is.
                Execute(connection, transaction, """
                    CREATE TABLE IF NOT EXISTS fiscal_register_licenses (
                        registrar_id TEXT NOT NULL PRIMARY KEY REFERENCES fiscal_registers(id) ON DELETE CASCADE,
                        ticket TEXT,
                        ticket_received_at_utc TEXT,
                        valid_until_utc TEXT,
                        unlimited INTEGER,
                        license_type TEXT,
                        allowed INTEGER,
                        status TEXT,
                        payment_url TEXT,
                        synced_at_utc TEXT,
                        last_attempt_utc TEXT
                    );
                    """);
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (19, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 19;
            }

            // v20: Z-report cash balance snapshots and the per-company flag
            // to ignore the offline chain limit.
            if (version < 20)
            {
                using var transaction = connection.BeginTransaction();
                // Each Z-report document has at most one cash balance snapshot, held as TEXT. The
                // snapshot is deleted when either its document or its register is deleted.
                Execute(connection, transaction, """
                    CREATE TABLE IF NOT EXISTS zreport_cash_balances (
                        fiscal_document_id TEXT NOT NULL PRIMARY KEY REFERENCES fiscal_documents(id) ON DELETE CASCADE,
                        fiscal_register_id TEXT NOT NULL REFERENCES fiscal_registers(id) ON DELETE CASCADE,
                        cash_balance TEXT NOT NULL
                    );
                    """);

                using (var columnExists = connection.CreateCommand())
                {
                    columnExists.Transaction = transaction;
                    columnExists.CommandText = """
                        SELECT COUNT(*) FROM pragma_table_info('companies') WHERE name = 'ignore_offline_chain_limit';
                        """;
                    // SQLite returns COUNT(*) as a 64-bit integer, which is why the scalar is
                    // unboxed as long.
                    if ((long)columnExists.ExecuteScalar()! == 0)
                    {
                        Execute(connection, transaction,
                            "ALTER TABLE companies ADD COLUMN ignore_offline_chain_limit INTEGER NOT NULL DEFAULT 0 CHECK (ignore_offline_chain_limit IN (0, 1));");
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (20, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                version = 20;
            }

            // v21: history shift key for upserts (ShiftId, else the opening fiscal number) and an
            // index over documents whose delivery DPS has not confirmed ('uncertain').
            if (version < 21)
            {
                using var transaction = connection.BeginTransaction();
                // The partial unique index is created before the UPDATE, so the backfill already
                // has to obey it. Rows whose key is NULL are left out of the index, so any number
                // of shifts may lack a key. COALESCE prefers dps_shift_id and falls back to
                // open_shift_fiscal_num; when both are NULL, import_key stays NULL. The last index
                // covers only documents whose delivery_status is 'uncertain', ordered by
                // local_number within each register.
                foreach (var statement in new[]
                {
                    "ALTER TABLE shifts ADD COLUMN import_key TEXT;",
                    "CREATE UNIQUE INDEX ux_shifts_register_import_key ON shifts(fiscal_register_id, import_key) WHERE import_key IS NOT NULL;",
                    // A repeated key in older rows is left without one instead of failing the step.
                    "UPDATE OR IGNORE shifts SET import_key = COALESCE(dps_shift_id, open_shift_fiscal_num);",
                    "CREATE INDEX ix_documents_register_uncertain ON fiscal_documents(fiscal_register_id, local_number) WHERE delivery_status = 'uncertain';"
                })
                    Execute(connection, transaction, statement);

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO schema_migrations(version, applied_at_utc) VALUES (21, $applied_at_utc);";
                    command.Parameters.AddWithValue("$applied_at_utc", DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                // This final step sets version from CurrentSchemaVersion, which is the value
                // SchemaVersion then reports.
                version = LocalDataStore.CurrentSchemaVersion;
            }
            Execute(connection, "PRAGMA optimize;");
            // SchemaVersion is assigned only after every pending step has committed. If any step
            // throws, this call never reaches the assignment.
            SchemaVersion = version;
        }
    }
}
