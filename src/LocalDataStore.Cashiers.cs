using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Cashier logins, company certificates and the company workspace overview.
/// </summary>
public sealed partial class LocalDataStore
{
    // A cashier login needs its register and its certificate in the same company.
    private const string CashierLoginSelect = """
SELECT u.id, u.company_id, c.owner_identity_id, u.username, r.fiscal_number, r.id, m.relative_file_name, u.holder_name,
       u.password_hash, u.password_salt
FROM cashier_users u
JOIN companies c ON c.id = u.company_id
JOIN fiscal_registers r ON r.id = u.fiscal_register_id AND r.company_id = u.company_id
JOIN certificate_metadata m ON m.id = u.certificate_id AND m.company_id = u.company_id
""";

    private const int WorkspaceListLimit = 100;

    private static CashierLoginRecord ReadCashierLogin(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
        reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7));

    /// <summary>
    /// Checks an enabled cashier's password for the given register. The username must be the one
    /// the cashier holds install-wide (cashier_username_claims).
    /// </summary>
    public CashierLoginRecord? AuthenticateCashier(string username, string password, string fiscalNumber)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = CashierLoginSelect + "\n" + """
JOIN cashier_username_claims cl ON cl.cashier_user_id = u.id
WHERE cl.username = $username AND r.fiscal_number = $fiscal_number AND u.is_enabled = 1;
""";
        command.Parameters.AddWithValue("$username", username);
        command.Parameters.AddWithValue("$fiscal_number", (object?)fiscalNumber ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;
        var storedHash = (byte[])reader[8];
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, (byte[])reader[9], PasswordIterations, HashAlgorithmName.SHA256, PasswordHashSize);
        try
        {
            return CryptographicOperations.FixedTimeEquals(hash, storedHash) ? ReadCashierLogin(reader) : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(hash);
        }
    }

    /// <summary>
    /// Null when the cashier is gone, disabled, or lacks a register or certificate.
    /// </summary>
    public CashierLoginRecord? GetCashierLoginRecord(string userId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = CashierLoginSelect + "\nWHERE u.id = $id AND u.is_enabled = 1;";
        command.Parameters.AddWithValue("$id", userId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadCashierLogin(reader) : null;
    }

    public IEnumerable<CashierLoginRecord> GetCompanyCashierLoginRecords(string ownerIdentityId, string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = CashierLoginSelect + "\n" + """
WHERE c.owner_identity_id = $owner AND c.id = $company_id AND u.is_enabled = 1
ORDER BY u.created_at_utc, u.id;
""";
        command.Parameters.AddWithValue("$owner", ownerIdentityId);
        command.Parameters.AddWithValue("$company_id", companyId);
        using var reader = command.ExecuteReader();
        var result = new List<CashierLoginRecord>();
        while (reader.Read())
            result.Add(ReadCashierLogin(reader));
        return result;
    }

    /// <summary>
    /// Expiry of the cashier's certificate in Ukrainian time as "yyyy-MM-dd HH:mm:ss", the form
    /// the legacy API reads; null when unknown.
    /// </summary>
    public string? GetCashierCertificateExpiresAt(string userId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT m.expires_at_utc
FROM cashier_users u
JOIN certificate_metadata m ON m.id = u.certificate_id AND m.company_id = u.company_id
WHERE u.id = $id;
""";
        command.Parameters.AddWithValue("$id", userId);
        return ParseUtc(command.ExecuteScalar()) is { } expiresAt
            ? DpsFiscalProtocol.ToUkrainianTime(expiresAt).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : null;
    }

    public CompanyCertificateMetadata? GetCompanyCertificateMetadata(string ownerIdentityId, string companyId, string certificateId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT m.relative_file_name, m.serial_number, m.expires_at_utc, m.issuer_common_name, m.holder_name
FROM certificate_metadata m
JOIN companies c ON c.id = m.company_id
WHERE c.owner_identity_id = $owner AND c.id = $company_id AND m.id = $certificate_id;
""";
        command.Parameters.AddWithValue("$owner", ownerIdentityId);
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$certificate_id", certificateId);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new CompanyCertificateMetadata(reader.GetString(0), reader.GetString(1), ReadText(reader, 2)!, ReadText(reader, 3)!, ReadText(reader, 4)!)
            : null;
    }

    public string? GetCompanyCertificateFileName(string ownerIdentityId, string companyId, string certificateId)
        => GetCompanyCertificateMetadata(ownerIdentityId, companyId, certificateId)?.FileName;

    /// <summary>
    /// Fills in the display names read from the certificate; a null value keeps the stored one.
    /// </summary>
    public void SaveCertificateDisplayMetadata(
        string ownerIdentityId, string companyId, string certificateId, string? issuerCommonName, string? holderFullName)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE certificate_metadata
SET issuer_common_name = COALESCE($issuer, issuer_common_name),
    holder_name = COALESCE($holder, holder_name)
WHERE id = $certificate_id
  AND company_id IN (SELECT id FROM companies WHERE id = $company_id AND owner_identity_id = $owner);
""";
        command.Parameters.AddWithValue("$issuer", (object?)issuerCommonName ?? DBNull.Value);
        command.Parameters.AddWithValue("$holder", (object?)holderFullName ?? DBNull.Value);
        command.Parameters.AddWithValue("$certificate_id", certificateId);
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$owner", ownerIdentityId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores a replacement key's serial number, expiry, issuer and holder on the certificate it
    /// replaces; a serial number the company already holds fails the (company, serial) constraint.
    /// </summary>
    public void ReplaceCertificateMetadata(
        string ownerIdentityId, string companyId, string certificateId, string serialNumber, string expiresAtUtc,
        string? issuerCommonName, string? holderFullName)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
UPDATE certificate_metadata
SET serial_number = $serial, expires_at_utc = $expires, issuer_common_name = $issuer, holder_name = $holder
WHERE id = $certificate_id
  AND company_id IN (SELECT id FROM companies WHERE id = $company_id AND owner_identity_id = $owner);
""";
        command.Parameters.AddWithValue("$serial", serialNumber);
        command.Parameters.AddWithValue("$expires", (object?)expiresAtUtc ?? DBNull.Value);
        command.Parameters.AddWithValue("$issuer", (object?)issuerCommonName ?? DBNull.Value);
        command.Parameters.AddWithValue("$holder", (object?)holderFullName ?? DBNull.Value);
        command.Parameters.AddWithValue("$certificate_id", certificateId);
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$owner", ownerIdentityId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The company with its registers (and licence state), cashiers, certificates, tax codes and
    /// switches, plus its newest documents and shifts. Null when the owner has no such company.
    /// </summary>
    public CompanyWorkspaceRecord? GetCompanyWorkspace(string ownerIdentityId, string companyId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT id, tax_id, legal_name, created_at_utc, automatic_cash_withdrawal, ignore_offline_chain_limit
FROM companies WHERE id = $company_id AND owner_identity_id = $owner;
""";
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$owner", ownerIdentityId);
        command.Parameters.AddWithValue("$limit", WorkspaceListLimit);
        CompanyRecord company;
        bool automaticCashWithdrawal, ignoreOfflineChainLimit;
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read())
                return null;
            company = new CompanyRecord(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3));
            automaticCashWithdrawal = reader.GetInt64(4) == 1;
            ignoreOfflineChainLimit = reader.GetInt64(5) == 1;
        }

        command.CommandText = """
SELECT r.id, r.fiscal_number, r.point_name, r.point_address, r.is_active, r.work_mode, r.manual_offline, r.closed,
       l.valid_until_utc, l.unlimited, l.allowed, l.status, l.payment_url, l.synced_at_utc, l.license_type
FROM fiscal_registers r
LEFT JOIN fiscal_register_licenses l ON l.registrar_id = r.id
WHERE r.company_id = $company_id
ORDER BY r.closed, r.fiscal_number;
""";
        var registers = new List<CompanyRegisterRecord>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                registers.Add(new CompanyRegisterRecord(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.GetInt64(4) == 1, reader.GetString(5), reader.GetInt64(6) == 1, reader.GetInt64(7) == 1,
                    ReadText(reader, 8), reader.IsDBNull(9) ? null : reader.GetInt64(9) == 1,
                    reader.IsDBNull(10) ? null : reader.GetInt64(10) == 1,
                    ReadText(reader, 11), ReadText(reader, 12), ReadText(reader, 13), ReadText(reader, 14)));

        // A cashier without a username claim shares its name with another one (see migration 12).
        command.CommandText = """
SELECT u.id, u.username, u.role, u.is_enabled, u.certificate_id, u.fiscal_register_id,
       m.issuer_common_name, m.holder_name, m.expires_at_utc, r.fiscal_number, r.point_address, r.state_json,
       u.holder_name, NOT EXISTS (SELECT 1 FROM cashier_username_claims cl WHERE cl.cashier_user_id = u.id)
FROM cashier_users u
LEFT JOIN certificate_metadata m ON m.id = u.certificate_id AND m.company_id = u.company_id
LEFT JOIN fiscal_registers r ON r.id = u.fiscal_register_id AND r.company_id = u.company_id
WHERE u.company_id = $company_id
ORDER BY u.username, u.id;
""";
        var users = new List<CompanyUserRecord>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                users.Add(new CompanyUserRecord(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3) == 1,
                    ReadText(reader, 4), ReadText(reader, 5), ReadText(reader, 6), ReadText(reader, 7), ReadText(reader, 8),
                    ReadText(reader, 9), ReadText(reader, 10), reader.IsDBNull(9) ? null : ShiftIsOpen(ReadText(reader, 11) ?? ""),
                    reader.GetString(12), reader.GetInt64(13) == 1));

        command.CommandText = """
SELECT document_type, fiscal_number, offline_fiscal_number, created_at_utc, delivery_status
FROM fiscal_documents WHERE company_id = $company_id
ORDER BY created_at_utc DESC, id DESC LIMIT $limit;
""";
        var documents = new List<CompanyDocumentRecord>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                documents.Add(new CompanyDocumentRecord(
                    reader.GetString(0), ReadText(reader, 1)!, ReadText(reader, 2)!, reader.GetString(3), reader.GetString(4)));

        command.CommandText = """
SELECT r.fiscal_number, s.fiscal_shift_number, s.state, s.opened_at_utc, s.closed_at_utc
FROM shifts s JOIN fiscal_registers r ON r.id = s.fiscal_register_id
WHERE s.company_id = $company_id
ORDER BY s.opened_at_utc DESC, s.id DESC LIMIT $limit;
""";
        var shifts = new List<CompanyShiftRecord>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                shifts.Add(new CompanyShiftRecord(
                    reader.GetString(0), ReadText(reader, 1)!, reader.GetString(2), reader.GetString(3), ReadText(reader, 4)!));

        command.CommandText = """
SELECT id, serial_number, expires_at_utc, issuer_common_name, holder_name
FROM certificate_metadata WHERE company_id = $company_id
ORDER BY created_at_utc DESC;
""";
        var certificates = new List<CompanyCertificateRecord>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                certificates.Add(new CompanyCertificateRecord(
                    reader.GetString(0), reader.GetString(1), ReadText(reader, 2)!, ReadText(reader, 3)!, ReadText(reader, 4)!));

        return new CompanyWorkspaceRecord(
            company, registers, users, documents, shifts, certificates, GetCompanyTaxCodes(companyId),
            automaticCashWithdrawal, ignoreOfflineChainLimit);
    }
}
