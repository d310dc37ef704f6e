/*
 * Stores companies, their certificate metadata and tax codes, and per-owner access to them, in a
 * SQLite file, and makes verified backups of that file. Every database method opens its own pooled
 * connection with foreign keys enforced and disposes it before returning. Every query that reads
 * or changes a single company matches owner_identity_id as well as the id, so one identity cannot
 * see or change another identity's companies. Multi-step changes run inside one transaction and
 * commit only at the end, so a throw or an early return leaves the database unchanged. Companies
 * held by the fixed legacy owner id can be moved to a real identity once, together with a
 * certificate record.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

/// <summary>SQLite-backed store for production identity, companies, registers, shifts and documents.</summary>
public sealed partial class LocalDataStore
{
    /// <summary>
    /// Owner id for companies created before they belonged to a real identity;
    /// ClaimLegacyCompanyWithCertificate moves companies from this owner to another.
    /// </summary>
    public const string LegacyOwnerIdentityId = "local-owner";
    private const int CurrentSchemaVersion = 21;
    /// <summary>
    /// Applied as each connection's DefaultTimeout, so its commands wait this many seconds before
    /// failing.
    /// </summary>
    private const int BusyTimeoutSeconds = 5;
    /// <summary>
    /// 256 MiB (268,435,456 bytes), added on top of the size-based backup estimate.
    /// </summary>
    private const long MinimumFreeBackupBytes = 256L * 1024 * 1024;
    private readonly string _databaseFile;
    private readonly string _connectionString;
    /// <summary>
    /// Register columns plus one certificate file name chosen by COALESCE: first the certificate of
    /// a cashier user bound to this register, preferring enabled users and then the newest; if
    /// there is none, the newest certificate of the company.
    /// </summary>
    private const string RegistrarSelect = """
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
        """;
    /// <summary>
    /// Maps document_type text to a number. 'cash-in' gives 9 when the subtype mentions
    /// AdditionalDeposit or the payload text contains DOCSUBTYPE 3, otherwise 5. 'cash-out' and
    /// 'cash-withdrawal' both give 6. A type not listed gives NULL because the CASE has no ELSE.
    /// </summary>
    private const string LegacyEntityTypeSql = """
        CASE d.document_type
            WHEN 'open-shift' THEN 0
            WHEN 'close-shift' THEN 1
            WHEN 'zrep' THEN 2
            WHEN 'sale' THEN 3
            WHEN 'refund' THEN 4
            WHEN 'cash-in' THEN CASE
                WHEN d.check_doc_subtype LIKE '%AdditionalDeposit%'
                  OR instr(CAST(d.payload AS TEXT), '<DOCSUBTYPE>3</DOCSUBTYPE>') > 0 THEN 9
                ELSE 5 END
            WHEN 'cash-out' THEN 6
            WHEN 'cash-withdrawal' THEN 6
            WHEN 'offline-begin' THEN 7
            WHEN 'offline-end' THEN 8
            WHEN 'storno' THEN 10
        END
        """;
     private const string UkrainianTaxLetters = "АБВГҐДЕЄЖЗИІЇЙКЛМНОПРСТУФХЦЧШЩЬЮЯ";
    private const int PasswordIterations = 210_000;
    private const int PasswordSaltSize = 16;
    private const int PasswordHashSize = 32;

    public LocalDataStore(string databaseFile)
    {
        _databaseFile = databaseFile;
        // ReadWriteCreate creates the file if it is missing, and ForeignKeys makes every
        // connection enforce foreign key constraints. Pooling keeps the per-call open and close
        // used by every method cheap.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
            ForeignKeys = true,
        }.ToString();
    }

    public int SchemaVersion { get; private set; }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString)
        {
            DefaultTimeout = BusyTimeoutSeconds,
        };
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Returns an empty list when the owner has no companies. NOCASE folds only ASCII letters, so
    /// Cyrillic names sort case-sensitively.
    /// </summary>
    public IReadOnlyList<CompanyRecord> GetCompanies(string ownerIdentityId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, tax_id, legal_name, created_at_utc
            FROM companies
            WHERE owner_identity_id = $owner_identity_id
            ORDER BY legal_name COLLATE NOCASE, tax_id;
            """;
        command.Parameters.AddWithValue("$owner_identity_id", ownerIdentityId);
        using var reader = command.ExecuteReader();
        var companies = new List<CompanyRecord>();
        while (reader.Read())
        {
            companies.Add(new CompanyRecord(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        }
        return companies;
    }

    /// <summary>
    /// Returns false when no row matches both id and owner, so a missing company and another
    /// owner's company look the same to the caller. The blank check runs before trimming, and the
    /// stored name is the trimmed one.
    /// </summary>
    public bool UpdateCompanyLegalName(string ownerIdentityId, string companyId, string legalName)
    {
        if (string.IsNullOrWhiteSpace(legalName)) throw new ArgumentException("Company name cannot be empty.", nameof(legalName));
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE companies
            SET legal_name = $legal_name
            WHERE id = $company_id AND owner_identity_id = $owner_identity_id;
            """;
        command.Parameters.AddWithValue("$legal_name", legalName.Trim());
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$owner_identity_id", ownerIdentityId);
        return command.ExecuteNonQuery() == 1;
    }

    public string? GetCompanyOwnerIdentityId(string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT owner_identity_id FROM companies WHERE id = $company_id;";
        command.Parameters.AddWithValue("$company_id", companyId);
        // Null both when no company has this id and when its owner column is NULL.
        return command.ExecuteScalar() as string;
    }

    public bool CompanyBelongsTo(string ownerIdentityId, string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT 1 FROM companies
            WHERE id = $company_id AND owner_identity_id = $owner_identity_id;
            """;
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$owner_identity_id", ownerIdentityId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Returns null without changing anything when the company is not this owner's. Otherwise it
    /// returns certificate file names that no other company references, so the caller can delete
    /// those files once the rows are gone.
    /// </summary>
    public IReadOnlyList<string>? DeleteCompany(string ownerIdentityId, string companyId)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var orphanedCertificateFiles = new List<string>();
        // A file name stays off the list if any other company's metadata still points to it,
        // because deleting that file would break the other company.
        using (var certificateCommand = connection.CreateCommand())
        {
            certificateCommand.Transaction = transaction;
            certificateCommand.CommandText = """
                SELECT DISTINCT certificate.relative_file_name
                FROM certificate_metadata certificate
                WHERE certificate.company_id = $company_id
                  AND NOT EXISTS (
                      SELECT 1
                      FROM certificate_metadata other
                      WHERE other.relative_file_name = certificate.relative_file_name
                        AND other.company_id <> $company_id);
                """;
            certificateCommand.Parameters.AddWithValue("$company_id", companyId);
            using var reader = certificateCommand.ExecuteReader();
            while (reader.Read())
            {
                orphanedCertificateFiles.Add(reader.GetString(0));
            }
        }
        using (var ownerCommand = connection.CreateCommand())
        {
            ownerCommand.Transaction = transaction;
            ownerCommand.CommandText = """
                SELECT 1 FROM companies
                WHERE id = $company_id AND owner_identity_id = $owner_identity_id;
                """;
            ownerCommand.Parameters.AddWithValue("$company_id", companyId);
            ownerCommand.Parameters.AddWithValue("$owner_identity_id", ownerIdentityId);
            // Returning here disposes the transaction without committing, so nothing is changed.
            if (ownerCommand.ExecuteScalar() is null) return null;
        }
        // The switch maps each fixed table name to fixed SQL, so no name is put into the SQL text.
        // These rows go before the company row so that foreign keys referencing the company are no
        // longer held by them.
        foreach (var tableName in new[] { "company_tax_code_components", "fiscal_documents", "shifts", "integration_outbox" })
        {
            using var deleteCommand = connection.CreateCommand();
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = tableName switch
            {
                "company_tax_code_components" => "DELETE FROM company_tax_code_components WHERE company_id = $company_id;",
                "fiscal_documents" => "DELETE FROM fiscal_documents WHERE company_id = $company_id;",
                "shifts" => "DELETE FROM shifts WHERE company_id = $company_id;",
                "integration_outbox" => "DELETE FROM integration_outbox WHERE company_id = $company_id;",
                _ => throw new InvalidOperationException("Unexpected company data table."),
            };
            deleteCommand.Parameters.AddWithValue("$company_id", companyId);
            deleteCommand.ExecuteNonQuery();
        }
        // These operations are tied to the company's registers through register_scope, not through
        // company_id. That is why they are found through fiscal_registers before the company
        // itself is deleted.
        using (var mariaOperationsDeleteCommand = connection.CreateCommand())
        {
            mariaOperationsDeleteCommand.Transaction = transaction;
            mariaOperationsDeleteCommand.CommandText = """
                DELETE FROM maria_fiscal_operations
                WHERE register_scope IN (
                    SELECT id FROM fiscal_registers WHERE company_id = $company_id);
                """;
            mariaOperationsDeleteCommand.Parameters.AddWithValue("$company_id", companyId);
            mariaOperationsDeleteCommand.ExecuteNonQuery();
        }
        using (var deleteCommand = connection.CreateCommand())
        {
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = """
                DELETE FROM companies
                WHERE id = $company_id AND owner_identity_id = $owner_identity_id;
                """;
            deleteCommand.Parameters.AddWithValue("$company_id", companyId);
            deleteCommand.Parameters.AddWithValue("$owner_identity_id", ownerIdentityId);
            // A count other than 1 means the row vanished or changed owner after the check above.
            // The throw skips Commit, so every delete in this call is rolled back.
            if (deleteCommand.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException(
                    "Company ownership changed while deleting its local data.");
            }
        }
        transaction.Commit();
        return orphanedCertificateFiles;
    }

    /// <summary>
    /// Returns null when the caller is the legacy owner or no legacy company has this tax id.
    /// Throws LegacyCompanyOwnershipConflictException when the caller already owns a company with
    /// the same tax id.
    /// </summary>
    public LegacyCompanyClaimResult? ClaimLegacyCompanyWithCertificate(
        string ownerIdentityId,
        string taxId,
        string certificateSerialNumber,
        string certificateFileName,
        string certificateExpiresAt,
        string? issuerCommonName = null,
        string? holderName = null)
    {
        // Without this check the legacy owner could claim its own company, and the duplicate check
        // below would then throw a conflict.
        if (string.Equals(ownerIdentityId, LegacyOwnerIdentityId, StringComparison.Ordinal))
        {
            return null;
        }
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        CompanyRecord? legacyCompany;
        using (var matchCommand = connection.CreateCommand())
        {
            matchCommand.Transaction = transaction;
            matchCommand.CommandText = """
                SELECT id, tax_id, legal_name, created_at_utc
                FROM companies
                WHERE owner_identity_id = $legacy_owner AND tax_id = $tax_id;
                """;
            matchCommand.Parameters.AddWithValue("$legacy_owner", LegacyOwnerIdentityId);
            matchCommand.Parameters.AddWithValue("$tax_id", taxId);
            using var reader = matchCommand.ExecuteReader();
            legacyCompany = reader.Read()
                ? new(reader.GetString(0), reader.GetString(1),
                    reader.GetString(2), reader.GetString(3))
                : null;
        }
        if (legacyCompany is null)
        {
            return null;
        }

        using (var duplicateCommand = connection.CreateCommand())
        {
            duplicateCommand.Transaction = transaction;
            duplicateCommand.CommandText = """
                SELECT 1 FROM companies
                WHERE owner_identity_id = $owner AND tax_id = $tax_id;
                """;
            duplicateCommand.Parameters.AddWithValue("$owner", ownerIdentityId);
            duplicateCommand.Parameters.AddWithValue("$tax_id", taxId);
            if (duplicateCommand.ExecuteScalar() is not null)
            {
                throw new LegacyCompanyOwnershipConflictException();
            }
        }
        using (var claimCommand = connection.CreateCommand())
        {
            claimCommand.Transaction = transaction;
            // Matching on the legacy owner again means only a company still held by that owner is
            // moved. If another claim got there first, the row count is 0 and the throw below
            // rolls the transaction back.
            claimCommand.CommandText = """
                UPDATE companies
                SET owner_identity_id = $owner
                WHERE id = $company_id AND owner_identity_id = $legacy_owner;
                """;
            claimCommand.Parameters.AddWithValue("$owner", ownerIdentityId);
            claimCommand.Parameters.AddWithValue("$company_id", legacyCompany.Id);
            claimCommand.Parameters.AddWithValue("$legacy_owner", LegacyOwnerIdentityId);
            if (claimCommand.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException(
                    "Legacy company ownership changed during claim.");
            }
        }
        bool certificateAdded;
        using (var certificateCommand = connection.CreateCommand())
        {
            certificateCommand.Transaction = transaction;
            // INSERT OR IGNORE skips the row instead of failing on a constraint conflict.
            // certificateAdded is then false, but the ownership change still commits.
            certificateCommand.CommandText = """
                INSERT OR IGNORE INTO certificate_metadata(
                    id, company_id, serial_number, relative_file_name, expires_at_utc, issuer_common_name, holder_name, created_at_utc)
                VALUES ($id, $company_id, $serial_number, $file_name, $expires_at, $issuer, $holder, $created_at);
                """;
            certificateCommand.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
            certificateCommand.Parameters.AddWithValue("$company_id", legacyCompany.Id);
            certificateCommand.Parameters.AddWithValue("$serial_number", certificateSerialNumber);
            certificateCommand.Parameters.AddWithValue("$file_name", certificateFileName);
            certificateCommand.Parameters.AddWithValue("$expires_at", (object?)certificateExpiresAt ?? DBNull.Value);
            certificateCommand.Parameters.AddWithValue("$issuer",
                issuerCommonName ?? (object)DBNull.Value);
            certificateCommand.Parameters.AddWithValue("$holder",
                holderName ?? (object)DBNull.Value);
            // Round-trip "O" format gives an ISO 8601 timestamp with offset, such as
            // 2024-01-01T12:00:00.0000000+00:00.
            certificateCommand.Parameters.AddWithValue("$created_at", DateTimeOffset.UtcNow.ToString("O"));
            certificateAdded = certificateCommand.ExecuteNonQuery() == 1;
        }
        transaction.Commit();
        return new(legacyCompany, certificateAdded);
    }

    /// <summary>
    /// Inserts the company, five default tax codes and one certificate row in one transaction. Any
    /// failing insert throws before Commit, so no partial company is left behind.
    /// </summary>
    public CompanyRecord AddCompanyWithCertificate(
        string ownerIdentityId,
        string taxId,
        string legalName,
        string certificateSerialNumber,
        string certificateFileName,
        string certificateExpiresAt,
        string? issuerCommonName = null,
        string? holderName = null)
    {
        // Ids are GUIDs in "N" format, which is 32 hex digits with no hyphens. The returned
        // record's timestamp is taken separately from the certificate's created_at, so the two can
        // differ slightly.
        CompanyRecord company = new(Guid.NewGuid().ToString("N"), taxId, legalName,
            DateTimeOffset.UtcNow.ToString("O"));
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO companies(id, owner_identity_id, tax_id, legal_name, created_at_utc, automatic_cash_withdrawal)
                VALUES ($id, $owner_identity_id, $tax_id, $legal_name, $created_at_utc, 1);
                """;
            command.Parameters.AddWithValue("$id", company.Id);
            command.Parameters.AddWithValue("$owner_identity_id", ownerIdentityId);
            command.Parameters.AddWithValue("$tax_id", taxId);
            command.Parameters.AddWithValue("$legal_name", legalName);
            command.Parameters.AddWithValue("$created_at_utc", company.CreatedAtUtc);
            command.ExecuteNonQuery();
        }
        // One command is reused for every letter. Only the values of $id and $letter change on
        // each pass, and each letter gets a 'noVat' code with rate 0.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO company_tax_codes(id, company_id, letter, tax_type, rate) VALUES ($id, $company_id, $letter, 'noVat', 0);
                """;
            command.Parameters.AddWithValue("$company_id", company.Id);
            command.Parameters.Add("$id", SqliteType.Text);
            command.Parameters.Add("$letter", SqliteType.Text);
            foreach (var letter in new[] { "А", "Б", "В", "Г", "Д" })
            {
                command.Parameters["$id"].Value = Guid.NewGuid().ToString("N");
                command.Parameters["$letter"].Value = letter;
                command.ExecuteNonQuery();
            }
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO certificate_metadata(
                    id, company_id, serial_number, relative_file_name, expires_at_utc, issuer_common_name, holder_name, created_at_utc)
                VALUES ($id, $company_id, $serial_number, $relative_file_name, $expires_at_utc, $issuer, $holder, $created_at_utc);
                """;
            command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
            command.Parameters.AddWithValue("$company_id", company.Id);
            command.Parameters.AddWithValue("$serial_number", certificateSerialNumber);
            command.Parameters.AddWithValue("$relative_file_name", certificateFileName);
            command.Parameters.AddWithValue("$expires_at_utc", (object?)certificateExpiresAt ?? DBNull.Value);
            command.Parameters.AddWithValue("$issuer",
                issuerCommonName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$holder",
                holderName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$created_at_utc", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return company;
    }

    /// <summary>
    /// Checks free space before writing anything. The copy is built under a .tmp name and renamed
    /// only after it passes the integrity check, so a file with the final name is always a
    /// complete, checked backup.
    /// </summary>
    public string CreateBackup(string backupDirectory)
    {
        Directory.CreateDirectory(backupDirectory);
        EnsureFreeSpace(backupDirectory, RequiredBackupBytes());
        // The UTC timestamp goes down to milliseconds, for example
        // brilelor-20240101-120000-123Z.sqlite, so backups sort by time.
        string fileName = $"brilelor-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}Z.sqlite";
        string backupFile = Path.Combine(backupDirectory, fileName);
        string temporaryFile = backupFile + ".tmp";
        try
        {
            // BackupDatabase uses SQLite's online backup API, so it can run while other
            // connections use the source. Pooling is off for the target so that disposing it
            // actually closes the file handle before File.Move renames the file.
            using (var source = Open())
            using (var target = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = temporaryFile,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            }.ToString()))
            {
                target.Open();
                source.BackupDatabase(target);
                using var integrityCommand = target.CreateCommand();
                integrityCommand.CommandText = "PRAGMA integrity_check;";
                // When the database is sound, integrity_check returns the single row "ok".
                // Otherwise the first row is an error message.
                string? integrity = integrityCommand.ExecuteScalar()?.ToString();
                if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("SQLite backup failed its integrity check.");
                }
            }
            // This File.Move overload does not overwrite, so it throws if a backup with the same
            // millisecond name already exists. The catch then removes the temporary file.
            File.Move(temporaryFile, backupFile);
            return backupFile;
        }
        catch
        {
            // Removes any partial or failed copy before rethrowing the original exception.
            if (File.Exists(temporaryFile)) File.Delete(temporaryFile);
            throw;
        }
    }

    /// <summary>
    /// Checks the drive holding the directory, not the directory itself. For example, a relative
    /// "backups" path is resolved to a full path, and then its drive root, such as C:\, is queried.
    /// </summary>
    public static void EnsureFreeSpace(string directory, long requiredBytes)
    {
        string root = Path.GetPathRoot(Path.GetFullPath(directory))!;
        long available = new DriveInfo(root).AvailableFreeSpace;
        if (available < requiredBytes)
        {
            throw new IOException($"Not enough free space for a SQLite backup on {root}: required {requiredBytes} bytes, available {available} bytes.");
        }
    }

    /// <summary>
    /// Counts the WAL file because BackupDatabase also copies changes that are still in the WAL.
    /// For example, a 100,000,000-byte database plus a 20,000,000-byte WAL needs 240,000,000 +
    /// 268,435,456 = 508,435,456 bytes. FileInfo.Length throws FileNotFoundException if the
    /// database file is missing.
    /// </summary>
    private long RequiredBackupBytes()
    {
        long sourceBytes = new FileInfo(_databaseFile).Length;
        string walFile = _databaseFile + "-wal";
        if (File.Exists(walFile)) sourceBytes += new FileInfo(walFile).Length;
        // The temporary copy is checked before publication. We also keep twice
        // the current source estimate plus a fixed safety margin so the backup
        // is not the operation that exhausts the customer's free space.
        return sourceBytes * 2 + MinimumFreeBackupBytes;
    }
}
