/*
 * Reads and writes one register's shift and document history, with every list scoped by owner
 * identity, company and register fiscal number through the HistoryRegisterScope template, which is
 * formatted with the table alias. The queries are assembled from shared SQL fragments for columns,
 * scope and filters, and each parameter a fragment names must be bound before execution:
 * AddHistoryScope binds the scope and date bounds, and each method binds the rest, using NULL to
 * switch a filter off. Keyset pages go through ReadHistoryPage, which fetches one extra row and
 * can rerun the same command for a total. UpsertHistoryShift merges imported shifts by their
 * import key.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Shift and document history of one register, read through the owner and company that hold it.
/// Paged lists run newest first on (date, id) and continue after the last row of the previous page.
/// </summary>
public sealed partial class LocalDataStore
{
    /// <summary>
    /// {0} is the table alias of the queried table. The fragment needs $owner, $company_id and
    /// $fiscal_number bound, and it contains no other braces, so string.Format leaves the rest
    /// unchanged.
    /// </summary>
    private const string HistoryRegisterScope = """
JOIN fiscal_registers r ON r.id = {0}.fiscal_register_id
JOIN companies c ON c.id = r.company_id
WHERE c.owner_identity_id = $owner AND c.id = $company_id AND r.fiscal_number = $fiscal_number
""";

    /// <summary>
    /// The sixteen columns must stay in the order ReadHistoryShift reads them. The subquery counts
    /// the documents linked to each shift, and COALESCE turns a missing shift number or name into
    /// ''.
    /// </summary>
    private const string HistoryShiftColumns = """
SELECT s.id, r.fiscal_number, COALESCE(s.fiscal_shift_number, ''), s.state, s.opened_at_utc, s.closed_at_utc,
       s.dps_shift_id, s.open_shift_fiscal_num, s.close_shift_fiscal_num, s.z_rep_fiscal_num,
       COALESCE(s.open_name, ''), COALESCE(s.close_name, ''), s.source, s.testing,
       (SELECT COUNT(*) FROM fiscal_documents d WHERE d.shift_id = s.id), s.import_key
FROM shifts s
""";

    /// <summary>
    /// Ordinals 0 to 7 match ReadHistoryDocument; callers append the payload and other columns from
    /// ordinal 8 on. The date falls back to the creation time, and a missing total reads as ''.
    /// </summary>
    private const string HistoryDocumentColumns = """
SELECT d.id, d.document_type, COALESCE(d.doc_class, ''), d.fiscal_number, d.offline_fiscal_number,
       COALESCE(d.doc_date_utc, d.created_at_utc), COALESCE(d.total_sum, ''), d.delivery_status
""";

    // 'reports' are Z and X reports; 'receipts' are every other document.
    private const string HistoryDocumentFilter = """
  AND ($from IS NULL OR d.doc_date_utc >= $from)
  AND ($to IS NULL OR d.doc_date_utc <= $to)
  AND ($kind IS NULL OR (d.document_type IN ('zrep', 'xrep')) = ($kind = 'reports'))
  AND ($type IS NULL OR d.document_type = $type)
  AND ($prefix IS NULL OR d.fiscal_number LIKE $prefix || '%' OR d.offline_fiscal_number LIKE $prefix || '%')
""";

    /// <summary>
    /// Date bounds apply to the opening time. The prefix matches the start of any of the four
    /// numbers, so "12" matches "1234" but not "3012"; a NULL parameter disables its condition.
    /// </summary>
    private const string HistoryShiftFilter = """
  AND ($from IS NULL OR s.opened_at_utc >= $from)
  AND ($to IS NULL OR s.opened_at_utc <= $to)
  AND ($prefix IS NULL OR s.fiscal_shift_number LIKE $prefix || '%' OR s.open_shift_fiscal_num LIKE $prefix || '%'
       OR s.close_shift_fiscal_num LIKE $prefix || '%' OR s.z_rep_fiscal_num LIKE $prefix || '%')
""";

    /// <summary>
    /// A null from or to becomes SQL NULL through the nullable Utc overload, which the shared
    /// filters treat as an open bound.
    /// </summary>
    private static void AddHistoryScope(
        SqliteCommand command, string ownerIdentityId, string companyId, string fiscalNumber, DateTimeOffset? from, DateTimeOffset? to)
    {
        command.Parameters.AddWithValue("$owner", ownerIdentityId);
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$fiscal_number", fiscalNumber);
        command.Parameters.AddWithValue("$from", Utc(from));
        command.Parameters.AddWithValue("$to", Utc(to));
    }

    /// <summary>
    /// A whitespace-only value becomes NULL, so "  " disables a filter instead of matching nothing.
    /// </summary>
    private static object NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;

    /// <summary>
    /// The ordinals follow HistoryShiftColumns; the testing column is turned into a bool by
    /// comparing it with 1, and ordinal 14 is the document count.
    /// </summary>
    private static HistoryShiftRecord ReadHistoryShift(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
        ReadText(reader, 5), ReadText(reader, 6), ReadText(reader, 7), ReadText(reader, 8), ReadText(reader, 9),
        reader.GetString(10), reader.GetString(11), reader.GetString(12), reader.GetInt64(13) == 1,
        reader.GetInt32(14), ReadText(reader, 15));

    /// <summary>
    /// The ordinals follow HistoryDocumentColumns.
    /// </summary>
    private static HistoryDocumentRecord ReadHistoryDocument(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), ReadText(reader, 3), ReadText(reader, 4),
        reader.GetString(5), reader.GetString(6), reader.GetString(7));

    /// <summary>
    /// Inserts a shift or updates the one with the same key: the DPS ShiftId, else the opening
    /// fiscal number. Known fiscal numbers and names are kept when the update lacks them.
    /// </summary>
    public void UpsertHistoryShift(HistoryShiftInsert shift)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // import_key is the DPS shift id, else the opening fiscal number. When both are NULL the
        // key is NULL, the partial conflict target never matches, and every such call inserts a
        // new row. On conflict the existing row keeps its id; number, state, times and testing are
        // overwritten, while the other numbers and names are replaced only by non-NULL values.
        command.CommandText = """
INSERT INTO shifts(
    id, company_id, fiscal_register_id, fiscal_shift_number, state, opened_at_utc, closed_at_utc,
    dps_shift_id, open_shift_fiscal_num, close_shift_fiscal_num, z_rep_fiscal_num, open_name, close_name,
    testing, import_key)
VALUES (
    $id, $company_id, $register_id, $shift_number, $state, $opened, $closed,
    $dps_id, $open_fn, $close_fn, $z_fn, $open_name, $close_name,
    $testing, COALESCE($dps_id, $open_fn))
ON CONFLICT(fiscal_register_id, import_key) WHERE import_key IS NOT NULL DO UPDATE SET
    fiscal_shift_number = excluded.fiscal_shift_number,
    state = excluded.state,
    opened_at_utc = excluded.opened_at_utc,
    closed_at_utc = excluded.closed_at_utc,
    dps_shift_id = COALESCE(excluded.dps_shift_id, shifts.dps_shift_id),
    open_shift_fiscal_num = COALESCE(excluded.open_shift_fiscal_num, shifts.open_shift_fiscal_num),
    close_shift_fiscal_num = COALESCE(excluded.close_shift_fiscal_num, shifts.close_shift_fiscal_num),
    z_rep_fiscal_num = COALESCE(excluded.z_rep_fiscal_num, shifts.z_rep_fiscal_num),
    open_name = COALESCE(excluded.open_name, shifts.open_name),
    close_name = COALESCE(excluded.close_name, shifts.close_name),
    testing = excluded.testing;
""";
        AddShiftParameters(command, shift);
        // The new id is used only when a row is inserted; on conflict it is discarded.
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        command.Parameters.AddWithValue("$company_id", shift.CompanyId);
        command.Parameters.AddWithValue("$shift_number", (object?)shift.ShiftNumber ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// take -1 returns every matching shift in one list, with no cursor and no total.
    /// </summary>
    public IReadOnlyList<HistoryShiftRecord> ListRegisterShifts(
        string ownerIdentityId, string companyId, string fiscalNumber, DateTimeOffset? from = null, DateTimeOffset? to = null)
        => ListRegisterShiftsPage(ownerIdentityId, companyId, fiscalNumber, from, to, null, null, null, -1, false).Items;

    /// <summary>
    /// A negative take lists every matching shift.
    /// </summary>
    public HistoryPage<HistoryShiftRecord> ListRegisterShiftsPage(
        string ownerIdentityId,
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
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Kept in a variable so the count query reuses the same scope.
        var scope = string.Format(CultureInfo.InvariantCulture, HistoryRegisterScope, "s");
        // The cursor keeps rows strictly after the previous page's last row in descending order:
        // if that row was (T, "b"), the next page holds shifts opened before T, or at T with an id
        // below "b".
        command.CommandText = HistoryShiftColumns + "\n" + scope + HistoryShiftFilter + """
  AND ($after_date IS NULL OR s.opened_at_utc < $after_date OR (s.opened_at_utc = $after_date AND s.id < $after_id))
ORDER BY s.opened_at_utc DESC, s.id DESC
LIMIT $limit;
""";
        AddHistoryScope(command, ownerIdentityId, companyId, fiscalNumber, from, to);
        command.Parameters.AddWithValue("$prefix", NullIfBlank(fiscalNumberPrefix));
        command.Parameters.AddWithValue("$after_date", Utc(afterDate));
        command.Parameters.AddWithValue("$after_id", (object?)afterId ?? DBNull.Value);
        // The count query reuses scope and filter but not the cursor or limit, so the total covers
        // every matching shift.
        return ReadHistoryPage(command, take, ReadHistoryShift, "SELECT COUNT(*) FROM shifts s " + scope + HistoryShiftFilter + ";", includeCount);
    }

    public IReadOnlyList<HistoryDocumentRecord> ListRegisterDocuments(
        string ownerIdentityId,
        string companyId,
        string fiscalNumber,
        DateTimeOffset? from,
        DateTimeOffset? to,
        string? kind,
        int skip,
        int take)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Offset paging: skip rows are dropped and at most take rows are returned, newest first.
        command.CommandText = HistoryDocumentColumns + "\nFROM fiscal_documents d "
            + string.Format(CultureInfo.InvariantCulture, HistoryRegisterScope, "d") + HistoryDocumentFilter + """

ORDER BY d.doc_date_utc DESC, d.id DESC
LIMIT $take OFFSET $skip;
""";
        AddHistoryScope(command, ownerIdentityId, companyId, fiscalNumber, from, to);
        command.Parameters.AddWithValue("$kind", NullIfBlank(kind));
        // The shared filter names $type and $prefix, so they are bound to NULL to disable those
        // conditions here.
        command.Parameters.AddWithValue("$type", DBNull.Value);
        command.Parameters.AddWithValue("$prefix", DBNull.Value);
        command.Parameters.AddWithValue("$take", take);
        command.Parameters.AddWithValue("$skip", skip);
        using var reader = command.ExecuteReader();
        var items = new List<HistoryDocumentRecord>();
        while (reader.Read())
            items.Add(ReadHistoryDocument(reader));
        return items;
    }

    public HistoryPage<HistoryDocumentRecord> ListRegisterDocumentsPage(
        string ownerIdentityId,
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
        bool includeCount)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The scope includes the FROM clause, so the count query can reuse it unchanged.
        var scope = "\nFROM fiscal_documents d " + string.Format(CultureInfo.InvariantCulture, HistoryRegisterScope, "d");
        // Same keyset rule as the shift pages, applied to (doc_date_utc, id).
        command.CommandText = HistoryDocumentColumns + scope + HistoryDocumentFilter + """
  AND ($after_date IS NULL OR d.doc_date_utc < $after_date OR (d.doc_date_utc = $after_date AND d.id < $after_id))
ORDER BY d.doc_date_utc DESC, d.id DESC
LIMIT $limit;
""";
        AddHistoryScope(command, ownerIdentityId, companyId, fiscalNumber, from, to);
        command.Parameters.AddWithValue("$kind", NullIfBlank(kind));
        command.Parameters.AddWithValue("$type", NullIfBlank(documentType));
        command.Parameters.AddWithValue("$prefix", NullIfBlank(fiscalNumberPrefix));
        command.Parameters.AddWithValue("$after_date", Utc(afterDate));
        command.Parameters.AddWithValue("$after_id", (object?)afterId ?? DBNull.Value);
        return ReadHistoryPage(command, take, ReadHistoryDocument, "SELECT COUNT(*) " + scope + HistoryDocumentFilter + ";", includeCount);
    }

    private static HistoryPage<T> ReadHistoryPage<T>(SqliteCommand command, int take, Func<SqliteDataReader, T> read, string countSql, bool includeCount)
    {
        // One row more than asked tells whether another page follows.
        command.Parameters.AddWithValue("$limit", take < 0 ? -1 : take + 1);
        var items = new List<T>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                items.Add(read(reader));
        // Example with take 20: up to 21 rows are read, and 21 means another page follows, so the
        // extra row is dropped. With take -1 the limit is -1, which SQLite treats as no limit, and
        // hasMore stays false.
        var hasMore = take >= 0 && items.Count > take;
        if (hasMore)
            items.RemoveAt(items.Count - 1);
        long? total = null;
        if (includeCount)
        {
            // The using block has already closed the reader, and the command is reused with its
            // bound parameters for the count.
            command.CommandText = countSql;
            total = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        return new HistoryPage<T>(items, total, hasMore);
    }

    /// <summary>
    /// A document with its payload, the opening time of its shift (from the shift row, else the
    /// register's last open-shift document before it) and its register id.
    /// </summary>
    public HistoryDocumentContent? GetHistoryDocument(string ownerIdentityId, string companyId, string documentId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Ordinal 8 is the payload, 9 the shift opening time and 10 the register id. Access is
        // checked by company and owner only. The LEFT JOIN keeps documents without a shift row;
        // for them the latest counted open-shift document dated at or before this one supplies the
        // opening time.
        command.CommandText = HistoryDocumentColumns + $"""
       , d.payload,
       COALESCE(s.opened_at_utc, (
           SELECT MAX(o.doc_date_utc) FROM fiscal_documents o
           WHERE o.fiscal_register_id = d.fiscal_register_id AND o.document_type = 'open-shift'
             AND o.delivery_status IN {CountedDeliveryStatuses} AND o.doc_date_utc <= d.doc_date_utc)),
       d.fiscal_register_id
FROM fiscal_documents d
JOIN companies c ON c.id = d.company_id
LEFT JOIN shifts s ON s.id = d.shift_id
WHERE d.id = $id AND c.id = $company_id AND c.owner_identity_id = $owner;
""";
        command.Parameters.AddWithValue("$id", documentId);
        command.Parameters.AddWithValue("$company_id", companyId);
        command.Parameters.AddWithValue("$owner", ownerIdentityId);
        using var reader = command.ExecuteReader();
        // Null when the id is unknown or belongs to another company or owner.
        return reader.Read()
            ? new HistoryDocumentContent(ReadHistoryDocument(reader), (byte[])reader[8], ReadText(reader, 9), reader.GetString(10))
            : null;
    }

    /// <summary>
    /// Every counted document of the period with its payload, oldest first.
    /// </summary>
    public IEnumerable<HistoryDocumentContent> ListRegisterDocumentContents(
        string ownerIdentityId, string companyId, string fiscalNumber, DateTimeOffset from, DateTimeOffset to)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Both bounds are required and inclusive here, and rows come oldest first, ties broken by
        // id.
        command.CommandText = HistoryDocumentColumns + ", d.payload FROM fiscal_documents d "
            + string.Format(CultureInfo.InvariantCulture, HistoryRegisterScope, "d") + $"""
  AND d.doc_date_utc >= $from AND d.doc_date_utc <= $to
  AND d.delivery_status IN {CountedDeliveryStatuses}
ORDER BY d.doc_date_utc, d.id;
""";
        AddHistoryScope(command, ownerIdentityId, companyId, fiscalNumber, from, to);
        using var reader = command.ExecuteReader();
        // All rows are collected into a list before the connection is disposed, so the caller
        // iterates after the query has finished.
        var items = new List<HistoryDocumentContent>();
        while (reader.Read())
            items.Add(new HistoryDocumentContent(ReadHistoryDocument(reader), (byte[])reader[8]));
        return items;
    }

    /// <summary>
    /// Sales and refunds of the window that may be the origin of a refund, newest first.
    /// </summary>
    public IReadOnlyList<FiscalRefundOriginDocument> ListRefundOriginDocuments(
        string ownerIdentityId, string companyId, string fiscalNumber, DateTimeOffset from, DateTimeOffset to)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Only counted sales and refunds with a DPS or offline fiscal number are returned, newest
        // first, with their payloads.
        command.CommandText = """
SELECT d.document_type, COALESCE(d.fiscal_number, d.offline_fiscal_number), d.doc_date_utc, d.payload
FROM fiscal_documents d
""" + "\n" + string.Format(CultureInfo.InvariantCulture, HistoryRegisterScope, "d") + $"""
  AND d.document_type IN ('sale', 'refund')
  AND d.delivery_status IN {CountedDeliveryStatuses}
  AND COALESCE(d.fiscal_number, d.offline_fiscal_number) IS NOT NULL
  AND d.doc_date_utc >= $from AND d.doc_date_utc <= $to
ORDER BY d.doc_date_utc DESC, d.id DESC;
""";
        AddHistoryScope(command, ownerIdentityId, companyId, fiscalNumber, from, to);
        using var reader = command.ExecuteReader();
        var items = new List<FiscalRefundOriginDocument>();
        while (reader.Read())
            items.Add(new FiscalRefundOriginDocument(reader.GetString(0), reader.GetString(1), reader.GetString(2), (byte[])reader[3]));
        return items;
    }

    /// <summary>
    /// Legacy receipt filter. documentTypes are legacy entity numbers (see LegacyEntityTypeSql);
    /// only documents that have one are listed. Fiscal documents are those DPS registered. A
    /// document counts as storned when a storno of the register names its fiscal number.
    /// </summary>
    public (IReadOnlyList<LegacyRegisterDocument> Documents, int TotalCount) ListRegisterDocumentsByFilter(
        string ownerIdentityId,
        string companyId,
        string fiscalNumber,
        DateTimeOffset? from,
        DateTimeOffset? to,
        string? fiscalNumberPart,
        IReadOnlyList<int>? documentTypes,
        bool onlyFiscalDocuments,
        int skip,
        int take)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Documents for which LegacyEntityTypeSql yields NULL are always excluded. $types is a
        // JSON array such as [1,3], read through json_each. Unlike the prefix filters, $part
        // matches anywhere in either number through instr.
        var scope = "\nFROM fiscal_documents d " + string.Format(CultureInfo.InvariantCulture, HistoryRegisterScope, "d") + $"""
  AND ({LegacyEntityTypeSql}) IS NOT NULL
  AND ($types IS NULL OR ({LegacyEntityTypeSql}) IN (SELECT value FROM json_each($types)))
  AND ($from IS NULL OR d.doc_date_utc >= $from)
  AND ($to IS NULL OR d.doc_date_utc <= $to)
  AND ($part IS NULL OR instr(d.fiscal_number, $part) > 0 OR instr(d.offline_fiscal_number, $part) > 0)
  AND ($only_fiscal = 0 OR d.delivery_status IN ('acknowledged', 'imported'))

""";
        // A document is marked storned when any storno payload of the register, read as text,
        // contains its fiscal number between ORDERSTORNUM tags, for example
        // <ORDERSTORNUM>777</ORDERSTORNUM> for number 777. Documents without a DPS fiscal number
        // are never marked.
        command.CommandText = """
SELECT d.document_type, d.payload, d.fiscal_number, d.offline_fiscal_number, d.created_at_utc, d.doc_date_utc,
       d.delivery_status, d.doc_class, d.check_doc_type, d.check_doc_subtype,
       EXISTS (
           SELECT 1 FROM fiscal_documents st
           WHERE st.fiscal_register_id = d.fiscal_register_id AND st.document_type = 'storno'
             AND d.fiscal_number IS NOT NULL
             AND instr(CAST(st.payload AS TEXT), '<ORDERSTORNUM>' || d.fiscal_number || '</ORDERSTORNUM>') > 0)
""" + scope + """
ORDER BY d.doc_date_utc DESC, d.id DESC
LIMIT $take OFFSET $skip;
""";
        AddHistoryScope(command, ownerIdentityId, companyId, fiscalNumber, from, to);
        // Null leaves the type filter off; otherwise the list is serialized to a JSON array.
        command.Parameters.AddWithValue("$types", documentTypes is null ? DBNull.Value : JsonSerializer.Serialize(documentTypes));
        command.Parameters.AddWithValue("$part", NullIfBlank(fiscalNumberPart));
        command.Parameters.AddWithValue("$only_fiscal", onlyFiscalDocuments ? 1 : 0);
        command.Parameters.AddWithValue("$take", take);
        command.Parameters.AddWithValue("$skip", skip);
        var documents = new List<LegacyRegisterDocument>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                documents.Add(new LegacyRegisterDocument(
                    reader.GetString(0), (byte[])reader[1], ReadText(reader, 2), ReadText(reader, 3), reader.GetString(4),
                    ReadText(reader, 5), ReadText(reader, 6), ReadText(reader, 7), ReadText(reader, 8), ReadText(reader, 9),
                    reader.GetInt64(10) == 1));
        // The count reuses the scope without LIMIT and OFFSET, so it is the total across all
        // pages.
        command.CommandText = "SELECT COUNT(*) " + scope + ";";
        return (documents, Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Which of the numbers the register already holds as a fiscal or offline fiscal number.
    /// </summary>
    public IReadOnlySet<string> FindExistingHistoryDocumentNumbers(string registrarId, IReadOnlyCollection<string> numbers)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The numbers arrive as one JSON array, and UNION removes duplicates between the two
        // columns.
        command.CommandText = """
SELECT fiscal_number FROM fiscal_documents
WHERE fiscal_register_id = $id AND fiscal_number IN (SELECT value FROM json_each($numbers))
UNION
SELECT offline_fiscal_number FROM fiscal_documents
WHERE fiscal_register_id = $id AND offline_fiscal_number IN (SELECT value FROM json_each($numbers));
""";
        command.Parameters.AddWithValue("$id", registrarId);
        // An empty collection serializes to "[]", which matches nothing and returns an empty set.
        command.Parameters.AddWithValue("$numbers", JsonSerializer.Serialize(numbers));
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read())
            result.Add(reader.GetString(0));
        return result;
    }
}
