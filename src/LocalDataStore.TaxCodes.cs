/*
 * Stores and reads per-company tax codes in SQLite, looks up one recorded fiscal operation, and
 * saves cashier accounts with PBKDF2 password hashes and register access. Every public method
 * opens its own connection through Open. Every write runs in one transaction: it checks that the
 * owner has the company, validates the input, resolves any component letters and writes rows. Tax
 * code writes then reload the saved code through GetCompanyTaxCodes. A tax code is a single letter
 * of type noVat, vat, excise or compound; a compound group lists exactly two base codes in
 * company_tax_code_components. SQLite constraint errors on these writes become conflict exceptions
 * with user-facing messages.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

public sealed partial class LocalDataStore
{
    /// <summary>
    /// Returns the stored operation for the (registerScope, operationKey) pair, or null when no row
    /// matches. Reader indices 0–7 follow the SELECT column order. Columns 2–5 may be NULL and map
    /// to null. The two timestamps are stored as text and parsed with the invariant culture, so a
    /// malformed value throws instead of yielding a record. The final constructor argument is
    /// always false on this path.
    /// </summary>
    public MariaFiscalOperationRecord? GetMariaFiscalOperation(string registerScope, string operationKey)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT request_sha256, status, response_status, response_content_type, response_body, error,
                   created_at_utc, updated_at_utc
            FROM maria_fiscal_operations
            WHERE register_scope = $scope AND operation_key = $key;
            """;
        command.Parameters.AddWithValue("$scope", registerScope);
        command.Parameters.AddWithValue("$key", operationKey);
        using var reader = command.ExecuteReader();
        // Only the first matching row is read; any further rows are ignored.
        return reader.Read()
            ? new MariaFiscalOperationRecord(
                registerScope,
                operationKey,
                reader.GetString(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetInt32(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : (byte[])reader[4],
                reader.IsDBNull(5) ? null : reader.GetString(5),
                DateTimeOffset.Parse(reader.GetString(6), System.Globalization.CultureInfo.InvariantCulture),
                DateTimeOffset.Parse(reader.GetString(7), System.Globalization.CultureInfo.InvariantCulture),
                false)
            : null;
    }

    /// <summary>
    /// Builds the company's code list from two queries on one connection. The first reads the
    /// codes, ordered by letter without regard to case. The second reads component rows for every
    /// group at once. A company with no codes yields an empty array. Rates are stored as REAL and
    /// come back through double into decimal, so a stored 20.0 becomes 20m.
    /// </summary>
    public IReadOnlyList<TaxCodeRecord> GetCompanyTaxCodes(string companyId)
    {
        using var connection = Open();
        var codes = new List<(string Id, string Letter, string Type, decimal Rate)>();
        // The first reader sits in its own block so it is disposed before the second command runs
        // on the same connection.
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT id, letter, tax_type, rate
                FROM company_tax_codes
                WHERE company_id = $company_id
                ORDER BY letter COLLATE NOCASE;
                """;
            command.Parameters.AddWithValue("$company_id", companyId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                codes.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    Convert.ToDecimal(reader.GetDouble(3))));
            }
        }

        // Maps a group code id to its components in component_order. The join on both id and
        // company_id only attaches codes that belong to the same company.
        var components = new Dictionary<string, List<TaxCodeComponentRecord>>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT components.group_tax_code_id, codes.letter, codes.tax_type, codes.rate
                FROM company_tax_code_components components
                JOIN company_tax_codes codes
                  ON codes.id = components.component_tax_code_id
                 AND codes.company_id = components.company_id
                WHERE components.company_id = $company_id
                ORDER BY components.group_tax_code_id, components.component_order;
                """;
            command.Parameters.AddWithValue("$company_id", companyId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var groupId = reader.GetString(0);
                // The first row of a group creates its list and later rows append to it. This
                // keeps component_order because the query sorts by group, then by order.
                if (!components.TryGetValue(groupId, out var groupComponents))
                {
                    groupComponents = [];
                    components.Add(groupId, groupComponents);
                }
                groupComponents.Add(new TaxCodeComponentRecord(
                    reader.GetString(1),
                    reader.GetString(2),
                    Convert.ToDecimal(reader.GetDouble(3))));
            }
        }

        // Codes with no entry in the map, meaning every base code, get an empty component list.
        // ToArray builds the result before the connection is disposed.
        return codes.Select(code => new TaxCodeRecord(
            code.Id,
            code.Letter,
            code.Type,
            code.Rate,
            components.TryGetValue(code.Id, out var value) ? value : [])).ToArray();
    }

    /// <summary>
    /// Validate runs before any database work, so bad input throws ArgumentException without
    /// opening a transaction. Ownership and component letters are then checked inside the
    /// transaction. The new id is a GUID written as 32 hex digits without dashes. Any early throw
    /// leaves the transaction uncommitted, and disposing it rolls back.
    /// </summary>
    public TaxCodeRecord CreateCompanyTaxCode(string ownerIdentityId, string companyId, TaxCodeSaveRequest request)
    {
        var input = Validate(request);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        EnsureOwnedCompany(connection, transaction, ownerIdentityId, companyId);
        var components = ResolveComponents(connection, transaction, companyId, input);
        var id = Guid.NewGuid().ToString("N");
        // Only the two write steps are inside the try. Ownership and component-resolution failures
        // surface as their own exceptions, not as a letter conflict.
        try
        {
            using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText =
                    """
                    INSERT INTO company_tax_codes(id, company_id, letter, tax_type, rate)
                    VALUES ($id, $company_id, $letter, $tax_type, $rate);
                    """;
                AddCodeParameters(insert, id, companyId, input);
                insert.ExecuteNonQuery();
            }
            // Component rows are written after the group row because they reference its new id.
            InsertComponents(connection, transaction, id, companyId, components);
            transaction.Commit();
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // Every constraint failure here is reported as a duplicate letter, whichever
            // constraint actually fired.
            throw new TaxCodeConflictException($"Літера «{input.Letter}» уже використовується в цій компанії.");
        }
        // Reloads on a fresh connection after the commit. Single throws if the new id is not in
        // the list.
        return GetCompanyTaxCodes(companyId).Single(code => code.Id == id);
    }

    /// <summary>
    /// Validation and ownership checks match CreateCompanyTaxCode. The current type decides whether
    /// a base code may change type. The group's component rows are then replaced wholesale: delete,
    /// update the code row, reinsert.
    /// </summary>
    public TaxCodeRecord UpdateCompanyTaxCode(
        string ownerIdentityId,
        string companyId,
        string taxCodeId,
        TaxCodeSaveRequest request)
    {
        var input = Validate(request);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        EnsureOwnedCompany(connection, transaction, ownerIdentityId, companyId);

        string? currentType;
        using (var lookup = connection.CreateCommand())
        {
            lookup.Transaction = transaction;
            lookup.CommandText =
                """
                SELECT tax_type FROM company_tax_codes WHERE id = $id AND company_id = $company_id;
                """;
            lookup.Parameters.AddWithValue("$id", taxCodeId);
            lookup.Parameters.AddWithValue("$company_id", companyId);
            // ExecuteScalar yields null when no row has this id in this company, which is reported
            // as not found.
            currentType = lookup.ExecuteScalar() as string;
        }
        if (currentType is null)
        {
            throw new TaxCodeNotFoundException();
        }
        // Only base codes need this guard, because ResolveComponents never accepts a compound code
        // as a component. For example, turning a vat code into excise while some group lists it
        // throws a conflict. Changing only the rate or the letter skips the check.
        if (currentType != input.Type && currentType != "compound")
        {
            using var usage = connection.CreateCommand();
            usage.Transaction = transaction;
            usage.CommandText =
                """
                SELECT 1 FROM company_tax_code_components
                WHERE component_tax_code_id = $id AND company_id = $company_id
                LIMIT 1;
                """;
            usage.Parameters.AddWithValue("$id", taxCodeId);
            usage.Parameters.AddWithValue("$company_id", companyId);
            if (usage.ExecuteScalar() is not null)
            {
                throw new TaxCodeConflictException("Не можна змінити тип базового коду, поки на нього посилається складена група.");
            }
        }

        // Components are resolved before anything is deleted, so a missing base letter aborts with
        // the stored rows unchanged.
        var components = ResolveComponents(connection, transaction, companyId, input);
        try
        {
            // For a base code this deletes nothing. For a group turned into a base code it drops
            // the old components, since the validated input then has none.
            using (var deleteComponents = connection.CreateCommand())
            {
                deleteComponents.Transaction = transaction;
                deleteComponents.CommandText =
                    "DELETE FROM company_tax_code_components WHERE group_tax_code_id = $id AND company_id = $company_id;";
                deleteComponents.Parameters.AddWithValue("$id", taxCodeId);
                deleteComponents.Parameters.AddWithValue("$company_id", companyId);
                deleteComponents.ExecuteNonQuery();
            }
            using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText =
                    """
                    UPDATE company_tax_codes
                    SET letter = $letter, tax_type = $tax_type, rate = $rate
                    WHERE id = $id AND company_id = $company_id;
                    """;
                // AddCodeParameters also binds $id, here set to the existing taxCodeId so the
                // WHERE clause targets this code.
                AddCodeParameters(update, taxCodeId, companyId, input);
                update.ExecuteNonQuery();
            }
            InsertComponents(connection, transaction, taxCodeId, companyId, components);
            transaction.Commit();
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // The message covers both possible causes, a duplicate letter or a reference held by a
            // group.
            throw new TaxCodeConflictException($"Літера «{input.Letter}» уже використовується або на код посилається складена група.");
        }
        return GetCompanyTaxCodes(companyId).Single(code => code.Id == taxCodeId);
    }

    /// <summary>
    /// Deletion is refused while any group lists this code, and the error names one such group.
    /// Zero deleted rows means the id does not exist in this company. The commit only happens after
    /// a successful delete.
    /// </summary>
    public void DeleteCompanyTaxCode(string ownerIdentityId, string companyId, string taxCodeId)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        EnsureOwnedCompany(connection, transaction, ownerIdentityId, companyId);
        using (var referenced = connection.CreateCommand())
        {
            referenced.Transaction = transaction;
            referenced.CommandText =
                """
                SELECT code.letter
                FROM company_tax_code_components components
                JOIN company_tax_codes code ON code.id = components.group_tax_code_id
                WHERE components.component_tax_code_id = $id
                  AND components.company_id = $company_id
                LIMIT 1;
                """;
            referenced.Parameters.AddWithValue("$id", taxCodeId);
            referenced.Parameters.AddWithValue("$company_id", companyId);
            // ExecuteScalar returns null when no group refers to the code, so the pattern fails
            // and deletion goes ahead.
            if (referenced.ExecuteScalar() is string groupLetter)
            {
                throw new TaxCodeConflictException(
                    $"Неможливо видалити код: на нього посилається складена група «{groupLetter}».");
            }
        }
        using var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM company_tax_codes WHERE id = $id AND company_id = $company_id;";
        delete.Parameters.AddWithValue("$id", taxCodeId);
        delete.Parameters.AddWithValue("$company_id", companyId);
        if (delete.ExecuteNonQuery() == 0)
        {
            throw new TaxCodeNotFoundException();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Normalizes and checks a save request, and returns the normalized TaxCodeInput. The letter is
    /// trimmed and upper-cased, so " а " becomes "А"; it must be one character found in
    /// UkrainianTaxLetters. noVat and compound codes must have rate 0. vat and excise rates must
    /// lie in 0–100 with at most four decimals: 12.34567 fails because rounding gives 12.3457,
    /// while 7.5 passes.
    /// </summary>
    private static TaxCodeInput Validate(TaxCodeSaveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var letter = request.Letter?.Trim().ToUpperInvariant();
        if (letter is null || letter.Length != 1 || !UkrainianTaxLetters.Contains(letter, StringComparison.Ordinal))
        {
            throw new ArgumentException("Літера має бути однією великою літерою українського алфавіту.");
        }
        if (request.Type is not ("noVat" or "vat" or "excise" or "compound"))
        {
            throw new ArgumentException("Тип коду має бути «без ПДВ», «ПДВ», «акциз» або «складений».");
        }
        if (request.Type is "noVat" or "compound")
        {
            if (request.Rate != 0)
            {
                throw new ArgumentException("Для коду без ПДВ і складеної групи ставка має дорівнювати 0.");
            }
        }
        else if (request.Rate is < 0 or > 100 || decimal.Round(request.Rate, 4) != request.Rate)
        {
            throw new ArgumentException("Ставка має бути від 0 до 100% і містити не більше чотирьох знаків після коми.");
        }

        // A null list counts as empty. A null entry becomes an empty string, which then fails the
        // length check for compound groups.
        var components = (request.Components ?? [])
            .Select(component => component?.Trim().ToUpperInvariant() ?? string.Empty)
            .ToArray();
        if (request.Type == "compound")
        {
            // For example, ["а", "б"] passes, while ["А", "а"] normalizes to two equal letters and
            // fails the distinct check.
            if (components.Length != 2
                || components.Any(component => component.Length != 1 || !UkrainianTaxLetters.Contains(component, StringComparison.Ordinal))
                || components.Distinct(StringComparer.Ordinal).Count() != 2)
            {
                throw new ArgumentException("Складена група має містити рівно два різні базові коди.");
            }
        }
        else if (components.Length != 0)
        {
            throw new ArgumentException("Базовий код не може містити складових.");
        }
        return new TaxCodeInput(letter, request.Type, request.Rate, components);
    }

    /// <summary>
    /// Returns the component letters a compound group should store, or an empty array for any other
    /// type. Each letter must name an existing noVat, vat or excise code of the company, so groups
    /// cannot contain other groups. A group whose own letter is among its components is rejected,
    /// but only after all lookups pass.
    /// </summary>
    private static string[] ResolveComponents(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string companyId,
        TaxCodeInput input)
    {
        if (input.Type != "compound")
        {
            return [];
        }
        using var lookup = connection.CreateCommand();
        lookup.Transaction = transaction;
        lookup.CommandText =
            """
            SELECT letter FROM company_tax_codes
            WHERE company_id = $company_id AND letter = $letter AND tax_type IN ('noVat', 'vat', 'excise');
            """;
        lookup.Parameters.AddWithValue("$company_id", companyId);
        foreach (var component in input.Components)
        {
            // One command is reused for every letter, so its parameters are cleared and rebound on
            // each pass. This makes the binding made before the loop redundant.
            lookup.Parameters.Clear();
            lookup.Parameters.AddWithValue("$company_id", companyId);
            lookup.Parameters.AddWithValue("$letter", component);
            if (lookup.ExecuteScalar() is not string)
            {
                throw new ArgumentException($"Базовий код «{component}» не знайдений у цій компанії.");
            }
        }
        return input.Components.Contains(input.Letter, StringComparer.Ordinal)
            ? throw new ArgumentException("Літера складеної групи не може бути її складовою.")
            : input.Components;
    }

    /// <summary>
    /// Inserts one component row per letter with component_order equal to the list index, so a
    /// group gets orders 0 and 1. INSERT…SELECT copies the base code's id and tax_type by letter.
    /// Exactly one inserted row is required; zero means no code with that letter exists in this
    /// company. An empty list inserts nothing.
    /// </summary>
    private static void InsertComponents(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string groupId,
        string companyId,
        IReadOnlyList<string> componentLetters)
    {
        for (var index = 0; index < componentLetters.Count; index++)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO company_tax_code_components(
                    group_tax_code_id, company_id, component_tax_code_id, component_type, component_order)
                SELECT $group_id, $company_id, id, tax_type, $component_order
                FROM company_tax_codes
                WHERE company_id = $company_id AND letter = $letter;
                """;
            command.Parameters.AddWithValue("$group_id", groupId);
            command.Parameters.AddWithValue("$company_id", companyId);
            command.Parameters.AddWithValue("$letter", componentLetters[index]);
            command.Parameters.AddWithValue("$component_order", index);
            if (command.ExecuteNonQuery() != 1)
            {
                throw new ArgumentException($"Базовий код «{componentLetters[index]}» не знайдений у цій компанії.");
            }
        }
    }

    /// <summary>
    /// Throws TaxCodeCompanyNotFoundException both when the company does not exist and when it
    /// belongs to another owner, so callers cannot tell the two apart.
    /// </summary>
    private static void EnsureOwnedCompany(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string ownerIdentityId,
        string companyId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM companies WHERE id = $id AND owner_identity_id = $owner;";
        command.Parameters.AddWithValue("$id", companyId);
        command.Parameters.AddWithValue("$owner", ownerIdentityId);
        if (command.ExecuteScalar() is null)
        {
            throw new TaxCodeCompanyNotFoundException();
        }
    }

    /// <summary>
    /// Binds all five code columns. The rate goes in as double, the counterpart of the GetDouble
    /// read in GetCompanyTaxCodes.
    /// </summary>
    private static void AddCodeParameters(SqliteCommand command, string id, string companyId, TaxCodeInput input)
    {
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$letter", input.Letter);
        command.Parameters.AddWithValue("$tax_type", input.Type);
        command.Parameters.AddWithValue("$rate", (double)input.Rate);
    }

    /// <summary>
    /// Returns the requested name if it is free. Otherwise it tries the name with suffixes 1, 2, …
    /// and cuts the base so the result stays within 50 characters. If "cashier" and "cashier1" are
    /// taken, the result is "cashier2". A 50-character name with suffix 1 keeps its first 49
    /// characters. Math.Max keeps at least one base character even for very long suffixes. Lookups
    /// run inside the caller's transaction.
    /// </summary>
    private static string FindAvailableCashierUsername(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string requestedUsername)
    {
        if (!CashierUsernameExists(connection, transaction, requestedUsername))
        {
            return requestedUsername;
        }

        for (var suffix = 1; suffix < int.MaxValue; suffix++)
        {
            var suffixText = suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var prefixLength = Math.Max(1, 50 - suffixText.Length);
            var candidate = $"{requestedUsername[..Math.Min(requestedUsername.Length, prefixLength)]}{suffixText}";
            if (!CashierUsernameExists(connection, transaction, candidate))
            {
                return candidate;
            }
        }

        throw new InvalidOperationException("No available cashier username suffix could be allocated.");
    }

    /// <summary>
    /// Checks usernames across all companies, with no company filter.
    /// </summary>
    private static bool CashierUsernameExists(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string username)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM cashier_users WHERE username = $username LIMIT 1;";
        command.Parameters.AddWithValue("$username", username);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Creates or updates a cashier and returns a status for not-found, invalid selection and
    /// missing password instead of throwing. assignedUsername starts as the trimmed request and
    /// changes only when a new cashier gets a suffixed name. A username clash that reaches the
    /// database throws CashierUsernameConflictException. Every early return leaves the transaction
    /// uncommitted, so nothing is written.
    /// </summary>
    public CashierSaveResult SaveCashier(
        string ownerIdentityId,
        string companyId,
        string? userId,
        string username,
        string? password,
        string? certificateId,
        string? fiscalRegisterId,
        string? holderName,
        out string assignedUsername)
    {
        var requestedUsername = username.Trim();
        assignedUsername = requestedUsername;
        using var connection = Open();
        // deferred: false starts an immediate transaction, taking the write lock before the
        // username checks so other writers cannot slip in between the check and the insert.
        using var transaction = connection.BeginTransaction(deferred: false);
        using (var ownership = connection.CreateCommand())
        {
            ownership.Transaction = transaction;
            ownership.CommandText =
                """
                SELECT 1 FROM companies
                WHERE id = $company_id AND owner_identity_id = $owner;
                """;
            ownership.Parameters.AddWithValue("$company_id", companyId);
            ownership.Parameters.AddWithValue("$owner", ownerIdentityId);
            if (ownership.ExecuteScalar() is null)
            {
                return CashierSaveResult.NotFound;
            }
        }
        // The certificate and the register must both belong to this company, and the register must
        // not be closed.
        using (var selection = connection.CreateCommand())
        {
            selection.Transaction = transaction;
            selection.CommandText = """
                SELECT 1
                FROM certificate_metadata c
                JOIN fiscal_registers r ON r.company_id = c.company_id
                WHERE c.id = $certificate_id
                  AND c.company_id = $company_id
                  AND r.id = $register_id
                  AND r.company_id = $company_id
                  AND r.closed = 0;
                """;
            // A null id binds as SQL NULL, and NULL never compares equal, so a missing certificate
            // or register always yields InvalidSelection.
            selection.Parameters.AddWithValue("$certificate_id", (object?)certificateId ?? DBNull.Value);
            selection.Parameters.AddWithValue("$company_id", companyId);
            selection.Parameters.AddWithValue("$register_id", (object?)fiscalRegisterId ?? DBNull.Value);
            if (selection.ExecuteScalar() is null)
            {
                return CashierSaveResult.InvalidSelection;
            }
        }

        // A fresh salt is drawn on every save. A hash is derived with PBKDF2-SHA256 only when a
        // non-empty password is given.
        var salt = RandomNumberGenerator.GetBytes(PasswordSaltSize);
        var hash = string.IsNullOrEmpty(password) ? null : Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            PasswordIterations,
            HashAlgorithmName.SHA256,
            PasswordHashSize);
        try
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // A blank or whitespace userId selects the create path. Creating a cashier requires a
            // password.
            if (string.IsNullOrWhiteSpace(userId))
            {
                if (hash is null)
                {
                    return CashierSaveResult.PasswordRequired;
                }
                // The suffix search runs only for new cashiers. On update the name is written as
                // given, and a clash ends in the catch below.
                assignedUsername = FindAvailableCashierUsername(connection, transaction, requestedUsername);
                userId = Guid.NewGuid().ToString("N");
                command.CommandText =
                    """
                    INSERT INTO cashier_users(
                        id, company_id, username, password_hash, password_salt, role, is_enabled,
                        created_at_utc, certificate_id, fiscal_register_id, holder_name)
                    VALUES (
                        $id, $company_id, $username, $password_hash, $password_salt, 'cashier', 1,
                        $created_at_utc, $certificate_id, $fiscal_register_id, $holder_name);
                    """;
                // Creation time is written in round-trip "O" format, in UTC.
                command.Parameters.AddWithValue("$created_at_utc", DateTimeOffset.UtcNow.ToString("O"));
            }
            else
            {
                command.CommandText =
                    """
                    UPDATE cashier_users
                    SET username = $username,
                        certificate_id = $certificate_id,
                        fiscal_register_id = $fiscal_register_id,
                        holder_name = $holder_name
                    WHERE id = $id AND company_id = $company_id;
                    """;
                // When a new password is given, the hash and salt are replaced together. Otherwise
                // both stored values stay as they were.
                if (hash is not null)
                {
                    command.CommandText =
                        """
                        UPDATE cashier_users
                        SET username = $username,
                            password_hash = $password_hash,
                            password_salt = $password_salt,
                            certificate_id = $certificate_id,
                            fiscal_register_id = $fiscal_register_id,
                            holder_name = $holder_name
                        WHERE id = $id AND company_id = $company_id;
                        """;
                }
            }
            command.Parameters.AddWithValue("$id", userId);
            command.Parameters.AddWithValue("$company_id", companyId);
            command.Parameters.AddWithValue("$username", assignedUsername);
            command.Parameters.AddWithValue("$certificate_id", (object?)certificateId ?? DBNull.Value);
            command.Parameters.AddWithValue("$fiscal_register_id", (object?)fiscalRegisterId ?? DBNull.Value);
            command.Parameters.AddWithValue("$holder_name", (object?)holderName ?? DBNull.Value);
            if (hash is not null)
            {
                command.Parameters.Add("$password_hash", SqliteType.Blob).Value = hash;
                command.Parameters.Add("$password_salt", SqliteType.Blob).Value = salt;
            }
            // Zero rows on the update path means the user id is not a cashier of this company.
            if (command.ExecuteNonQuery() == 0)
            {
                return CashierSaveResult.NotFound;
            }
            // Both statements run in one command, leaving exactly one access row for the cashier,
            // pointing at the chosen register.
            using (var accessCommand = connection.CreateCommand())
            {
                accessCommand.Transaction = transaction;
                accessCommand.CommandText =
                    """
                    DELETE FROM cashier_register_access WHERE cashier_user_id = $user_id;
                    INSERT INTO cashier_register_access(cashier_user_id, fiscal_register_id)
                    VALUES ($user_id, $register_id);
                    """;
                accessCommand.Parameters.AddWithValue("$user_id", userId);
                accessCommand.Parameters.AddWithValue("$register_id", (object?)fiscalRegisterId ?? DBNull.Value);
                accessCommand.ExecuteNonQuery();
            }
            transaction.Commit();
            return CashierSaveResult.Saved;
        }
        catch (SqliteException exception) when (exception.SqliteExtendedErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT_UNIQUE
                                                || exception.SqliteExtendedErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT_TRIGGER
                                                && exception.Message.Contains("cashier username conflict", StringComparison.Ordinal))
        {
            throw new CashierUsernameConflictException();
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, and wipes the salt and
            // hash buffers once the command no longer needs them.
            CryptographicOperations.ZeroMemory(salt);
            if (hash is not null)
            {
                CryptographicOperations.ZeroMemory(hash);
            }
        }
    }
}
