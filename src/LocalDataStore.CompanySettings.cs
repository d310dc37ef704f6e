/*
 * Stores per-company settings and certificate metadata in the local SQLite database, always
 * scoping changes to the identity that owns the company. Each public method opens its own
 * connection through Open(). Methods with several steps run the ownership check, guard queries and
 * writes inside one transaction. An early return before Commit only disposes the transaction, so
 * nothing already done in it is kept. Where a method checks ownership, it matches on
 * companies.owner_identity_id together with the company id, so a wrong owner looks the same as a
 * missing company.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

public sealed record CompanyRecord(
    string Id, string TaxId, string LegalName, string CreatedAtUtc);

public sealed record LegacyCompanyClaimResult(
    CompanyRecord Company, bool CertificateAdded);

public sealed class LegacyCompanyOwnershipConflictException : Exception;

public sealed partial class LocalDataStore
{
    /// <summary>
    /// Adds metadata for a certificate file already saved by the caller. Returns
    /// the new record's id, or null when the company is not owned by that identity.
    /// </summary>
    public string? AddCompanyCertificate(
        string ownerIdentityId,
        string companyId,
        string serialNumber,
        string fileName,
        string expiresAtUtc,
        string? issuerCommonName,
        string? holderName)
    {
        // Both queries share one transaction, so the ownership check and the insert see the same
        // database state.
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        using (var ownership = connection.CreateCommand())
        {
            ownership.Transaction = transaction;
            ownership.CommandText = """
                SELECT 1 FROM companies WHERE id = $company_id AND owner_identity_id = $owner;
                """;
            ownership.Parameters.AddWithValue("$company_id", companyId);
            ownership.Parameters.AddWithValue("$owner", ownerIdentityId);
            // No row means the company is missing or belongs to another identity. The method
            // returns before inserting, and disposing the uncommitted transaction writes nothing.
            if (ownership.ExecuteScalar() is null)
            {
                return null;
            }
        }

        // The "N" format gives 32 hex digits with no hyphens, and that text becomes the
        // certificate id that callers pass back to DeleteCompanyCertificate.
        var id = Guid.NewGuid().ToString("N");

        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO certificate_metadata(
                    id, company_id, serial_number, relative_file_name, expires_at_utc, issuer_common_name, holder_name, created_at_utc)
                VALUES ($id, $company_id, $serial, $file_name, $expires, $issuer, $holder, $created_at);
                """;
            insert.Parameters.AddWithValue("$id", id);
            insert.Parameters.AddWithValue("$company_id", companyId);
            insert.Parameters.AddWithValue("$serial", serialNumber);
            insert.Parameters.AddWithValue("$file_name", fileName);
            // The cast lets a null string that slips past the non-nullable signature be stored as
            // SQL NULL instead of failing parameter binding.
            insert.Parameters.AddWithValue("$expires", (object?)expiresAtUtc ?? DBNull.Value);
            insert.Parameters.AddWithValue("$issuer", issuerCommonName ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$holder", holderName ?? (object)DBNull.Value);
            // The "O" format writes round-trip ISO 8601 text with an explicit +00:00 offset, so
            // rows written this way sort correctly as plain strings.
            insert.Parameters.AddWithValue("$created_at", DateTimeOffset.UtcNow.ToString("O"));
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Deletes a certificate's metadata, and returns its file name when no other
    /// certificate still references that file so the caller can remove the file
    /// too.
    /// </summary>
    public CertificateDeletionResult DeleteCompanyCertificate(
        string ownerIdentityId, string companyId, string certificateId)
    {
        // The guards run in order: ownership lookup, cashier use, then last-certificate count.
        // Only after all three pass does the delete happen. Any earlier return leaves the row
        // untouched.
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        string fileName;
        using (var lookup = connection.CreateCommand())
        {
            lookup.Transaction = transaction;
            lookup.CommandText = """
                SELECT m.relative_file_name
                FROM certificate_metadata m
                JOIN companies c ON c.id = m.company_id
                WHERE c.owner_identity_id = $owner AND c.id = $company_id AND m.id = $certificate_id;
                """;
            lookup.Parameters.AddWithValue("$owner", ownerIdentityId);
            lookup.Parameters.AddWithValue("$company_id", companyId);
            lookup.Parameters.AddWithValue("$certificate_id", certificateId);
            // The pattern also rejects a NULL relative_file_name, which comes back as DBNull
            // rather than a string. So a row with no file name is reported as NotFound.
            if (lookup.ExecuteScalar() is not string found)
            {
                return CertificateDeletionResult.NotFound;
            }

            fileName = found;
        }

        // A certificate still assigned to a cashier user of this company cannot be removed. InUse
        // carries no file name, so the caller keeps the file.
        using (var cashierUsers = connection.CreateCommand())
        {
            cashierUsers.Transaction = transaction;
            cashierUsers.CommandText = """
                SELECT 1 FROM cashier_users WHERE company_id = $company_id AND certificate_id = $certificate_id LIMIT 1;
                """;
            cashierUsers.Parameters.AddWithValue("$company_id", companyId);
            cashierUsers.Parameters.AddWithValue("$certificate_id", certificateId);
            if (cashierUsers.ExecuteScalar() is not null)
            {
                return new CertificateDeletionResult(CertificateDeletionStatus.InUse, null);
            }
        }

        using (var count = connection.CreateCommand())
        {
            count.Transaction = transaction;
            count.CommandText = """
                SELECT COUNT(*) FROM certificate_metadata WHERE company_id = $company_id;
                """;
            count.Parameters.AddWithValue("$company_id", companyId);
            // The count includes the certificate being deleted, because the lookup above found it.
            // A company with exactly 1 certificate therefore gets LastCertificate, and a company
            // with 3 goes on to the delete.
            if (Convert.ToInt64(count.ExecuteScalar(), CultureInfo.InvariantCulture) <= 1)
            {
                return new CertificateDeletionResult(CertificateDeletionStatus.LastCertificate, null);
            }
        }

        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = """
                DELETE FROM certificate_metadata WHERE id = $certificate_id AND company_id = $company_id;
                """;
            delete.Parameters.AddWithValue("$company_id", companyId);
            delete.Parameters.AddWithValue("$certificate_id", certificateId);
            delete.ExecuteNonQuery();
        }

        // This check runs after the delete inside the same transaction, so the deleted row no
        // longer counts. It searches every company's metadata, so a file shared with another
        // company's record is kept.
        bool fileStillReferenced;
        using (var reference = connection.CreateCommand())
        {
            reference.Transaction = transaction;
            reference.CommandText = """
                SELECT 1 FROM certificate_metadata WHERE relative_file_name = $file_name LIMIT 1;
                """;
            reference.Parameters.AddWithValue("$file_name", fileName);
            fileStillReferenced = reference.ExecuteScalar() is not null;
        }

        transaction.Commit();
        // A null file name tells the caller not to delete the file. With two records pointing at
        // one file, deleting the first returns null, and deleting the second later returns the
        // name.
        return new CertificateDeletionResult(
            CertificateDeletionStatus.Deleted, fileStillReferenced ? null : fileName);
    }

    /// <summary>
    /// Returns false when the company is not owned by that identity.
    /// </summary>
    public bool SetAutomaticCashWithdrawal(
        string ownerIdentityId, string companyId, bool enabled)
    {
        // The update alone enforces ownership through its WHERE clause. One affected row means
        // success, and zero rows covers both an unknown company and another owner.
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE companies
            SET automatic_cash_withdrawal = $enabled
            WHERE id = $company_id AND owner_identity_id = $owner_identity_id;
            """;
        command.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$owner_identity_id", ownerIdentityId);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Returns null when the company is not owned by that identity.
    /// </summary>
    public bool? GetAutomaticCashWithdrawal(string ownerIdentityId, string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT automatic_cash_withdrawal
            FROM companies
            WHERE id = $company_id AND owner_identity_id = $owner_identity_id;
            """;
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$owner_identity_id", ownerIdentityId);
        var value = command.ExecuteScalar();
        // Only a stored value of 1 reads as true. Any other number, such as 0 or 2, reads as
        // false. A missing or foreign company gives null.
        return value is null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// Returns false when the company is not owned by that identity.
    /// </summary>
    public bool SetIgnoreOfflineChainLimit(string ownerIdentityId, string companyId, bool enabled)
    {
        // This works the same way as SetAutomaticCashWithdrawal, returning true only when exactly
        // one owned row was updated.
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE companies
            SET ignore_offline_chain_limit = $enabled
            WHERE id = $company_id AND owner_identity_id = $owner_identity_id;
            """;
        command.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$owner_identity_id", ownerIdentityId);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Unlike the setter, this read takes no owner and matches on the company id alone. An unknown
    /// company id gives false rather than an error.
    /// </summary>
    public bool GetIgnoreOfflineChainLimit(string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT ignore_offline_chain_limit FROM companies WHERE id = $company_id;
            """;
        command.Parameters.AddWithValue("$company_id", companyId);
        var value = command.ExecuteScalar();
        return value is not null && Convert.ToInt32(value, CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// true when the captured ShiftState is 1, false when it is another number
    /// or there is no captured state, and null when the state cannot be
    /// determined.
    /// </summary>
    private static bool? ShiftIsOpen(string stateJson)
    {
        // Empty or whitespace-only text counts as a closed shift, not as unknown.
        if (string.IsNullOrWhiteSpace(stateJson))
        {
            // No captured state to inspect.
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(stateJson);
            if (!document.RootElement.TryGetProperty("ShiftState", out var shiftStateElement))
            {
                return null;
            }

            // ShiftState may arrive as a JSON number or as numeric text. Both {"ShiftState":1} and
            // {"ShiftState":"1"} give true, {"ShiftState":2} gives false, and {"ShiftState":"x"}
            // gives null.
            if (shiftStateElement.ValueKind == JsonValueKind.String)
            {
                return int.TryParse(shiftStateElement.GetString(), out var parsedShiftState)
                    ? parsedShiftState == 1
                    : null;
            }

            // TryGetInt32 fails for values such as 1.5, true or null, so those give null rather
            // than false.
            return shiftStateElement.TryGetInt32(out var numericShiftState) ? numericShiftState == 1 : null;
        }
        catch (JsonException)
        {
            // Malformed JSON means the state cannot be determined, so it maps to null, the same as
            // a missing ShiftState property.
            return null;
        }
    }

    /// <summary>
    /// The record is matched by owner as well as by fiscal number, so a caller
    /// can never reach a register owned by another identity by guessing its
    /// number. A closed register cannot be activated again.
    /// </summary>
    public RegisterActivationResult SetCompanyRegisterActive(
        string ownerIdentityId,
        string companyId,
        string fiscalNumber,
        bool isActive)
    {
        // The read and the update share one transaction, so the closed flag that was checked is
        // the one in force when is_active changes.
        using var connection = Open();
        using var transaction = connection.BeginTransaction();

        string registerId;
        bool registerClosed;
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = """
                SELECT r.id, r.closed
                FROM fiscal_registers r
                JOIN companies c ON c.id = r.company_id
                WHERE c.id = $company_id
                  AND c.owner_identity_id = $owner_identity_id
                  AND r.fiscal_number = $fiscal_number;
                """;
            read.Parameters.AddWithValue("$company_id", companyId);
            read.Parameters.AddWithValue("$owner_identity_id", ownerIdentityId);
            read.Parameters.AddWithValue("$fiscal_number", fiscalNumber);

            // The reader is declared inside this block, so it is disposed before the update
            // command runs on the same connection.
            using var reader = read.ExecuteReader();
            if (!reader.Read())
            {
                return RegisterActivationResult.NotFound;
            }

            registerId = reader.GetString(0);
            // Only a stored closed value of 1 counts as closed; any other value is treated as
            // open.
            registerClosed = reader.GetInt32(1) == 1;
        }

        // Only activation is refused. Passing isActive false for a closed register still updates
        // it and returns Updated.
        if (isActive && registerClosed)
        {
            // A closed register stays closed.
            return RegisterActivationResult.Closed;
        }

        // The update matches on the register id read above plus the company id, so it touches only
        // the row that passed the ownership join.
        using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = """
                UPDATE fiscal_registers
                SET is_active = $is_active
                WHERE id = $id AND company_id = $company_id;
                """;
            update.Parameters.AddWithValue("$is_active", isActive ? 1 : 0);
            update.Parameters.AddWithValue("$id", registerId);
            update.Parameters.AddWithValue("$company_id", companyId);
            update.ExecuteNonQuery();
        }

        transaction.Commit();
        return RegisterActivationResult.Updated;
    }

    private sealed record TaxCodeInput(
        string Letter, string Type, decimal Rate, string[] Components);
}
