/*
 * Exercises LocalDataStore against a real SQLite file in a fresh temporary directory for each test
 * instance. The constructor builds the schema and seeds one company with a certificate and one
 * fiscal registrar under Owner. Dispose clears the SQLite connection pools and then deletes the
 * directory. Helpers build minimal check XML payloads, fixed timestamps counted in minutes from
 * one base instant, and imported or locally queued documents for that registrar. Tests cover
 * migrations, owner-scoped reads, tax codes, history paging and search, the fiscal document queue,
 * licence state and the outbox, often checking that a second owner sees nothing. The Sql helper
 * opens its own connection to read or rewrite the file directly.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Brilelor.Tests;

/// <summary>
/// LocalDataStore on a real SQLite file in a temporary directory.
/// </summary>
public sealed class DataStoreTests : IDisposable
{
    /// <summary>
    /// Only Owner gets seeded data, so every owner-scoped call made with OtherOwner is expected to
    /// return nothing or fail as not found.
    /// </summary>
    private const string Owner = "owner-a";
    private const string OtherOwner = "owner-b";
    /// <summary>
    /// Fiscal number of the seeded registrar; lookups and cashier logins pass it to select that
    /// registrar.
    /// </summary>
    private const string FiscalNumber = "4000000001";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory and database
    /// file.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("brilelor-data-").FullName;
    private readonly LocalDataStore _store;
    private readonly CompanyRecord _company;
    private readonly FiscalRegistrarRecord _registrar;

    public DataStoreTests()
    {
        _store = new LocalDataStore(Path.Combine(_directory, "brilelor.db"));
        // Builds the schema on the new empty file before anything is written to it.
        _store.Initialize();
        _company = _store.AddCompanyWithCertificate(Owner, "12345678", "ТОВ Тест", "SER-1", "key-a.pfx", "2030-01-02T03:04:05.0000000+00:00");
        _store.UpsertRegistrar(new FiscalRegistrarUpsert(_company.Id, FiscalNumber, "Каса 1", "Київ", "ПРРО 1", "ТОВ Тест", "12345678", null!, 1, false, true));
        // The registrar is read back through the owner-scoped getter, so _registrar holds what the
        // store persisted, including the certificate file name taken from the company.
        _registrar = _store.GetRegistrar(Owner, _company.Id)!;
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open, so pools are cleared first;
        // otherwise deleting the directory can fail while a pooled connection still holds the
        // file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Produces a check whose CHECKTOTAL/SUM holds the total in invariant culture, so 10m becomes
    /// 10. When stornoOf is given, ORDERSTORNUM names the document being reversed, and the store
    /// reads that link back from the payload.
    /// </summary>
    private static byte[] Check(decimal total, string? stornoOf = null) => Encoding.UTF8.GetBytes(
        $"<CHECK><CHECKHEAD>{(stornoOf is null ? "" : $"<ORDERSTORNUM>{stornoOf}</ORDERSTORNUM>")}</CHECKHEAD>" +
        $"<CHECKTOTAL><SUM>{total.ToString(CultureInfo.InvariantCulture)}</SUM></CHECKTOTAL></CHECK>");

    /// <summary>
    /// Minutes after one fixed UTC instant, in round-trip "O" format. Fixed values keep ordering
    /// and time-range filters deterministic from run to run.
    /// </summary>
    private static string At(int minutes) => new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero).AddMinutes(minutes).ToString("O");

    /// <summary>
    /// Saves an imported history document under a fresh id and asserts the store accepted it. Type
    /// "zrep" maps to the ZRep kind and every other type maps to Check. The declared sum is always
    /// 10, and the default payload is a check totalling 10.
    /// </summary>
    private string Import(string type, string number, int minutes, string? shiftId = null, byte[]? payload = null)
    {
        var id = Guid.NewGuid().ToString("N");
        Assert.True(_store.SaveImportedHistoryDocument(new HistoryDocumentInsert(
            id, _company.Id, _registrar.Id, shiftId, null, type, type == "zrep" ? "ZRep" : "Check", null, null,
            number, null, At(minutes), 10m, "sha", payload ?? Check(10m))));
        return id;
    }

    /// <summary>
    /// Queues a locally created fiscal document with the given delivery status and local number.
    /// The same total is written both into the XML payload and into the final argument.
    /// </summary>
    private void SaveDocument(string type, string status, long localNumber, int minutes, string? fiscalNumber = null, decimal total = 5m) =>
        _store.SaveFiscalDocument(new FiscalDocumentInsert(
            Guid.NewGuid().ToString("N"), _company.Id, _registrar.Id, null!, type, Check(total), "sha", null!, status,
            fiscalNumber, At(minutes), null, localNumber, null, null, [1, 2], false, "Check", "0", null, At(minutes), total));

    [Fact]
    public void Initialize_builds_the_schema_from_empty_and_runs_again()
    {
        // A second store over the same file must find the schema current: both stores report
        // version 21, and the migrations table still holds exactly 21 rows, so running Initialize
        // again adds none.
        var again = new LocalDataStore(Path.Combine(_directory, "brilelor.db"));
        again.Initialize();
        Assert.Equal((21, 21), (_store.SchemaVersion, again.SchemaVersion));
        Assert.Equal("21", Sql("SELECT COUNT(*) || '' FROM schema_migrations;"));
    }

    [Fact]
    public void Initialize_upgrades_a_version_20_file_whose_shifts_repeat_a_key()
    {
        // Rolls the file back to version 20. It drops the version-21 indexes and the
        // shifts.import_key column, and removes the version-21 migration row. It then inserts two
        // shifts that share dps_shift_id 77, so the upgrade has to handle a repeated key.
        Sql($"""
            DROP INDEX ux_shifts_register_import_key; DROP INDEX ix_documents_register_uncertain;
            ALTER TABLE shifts DROP COLUMN import_key; DELETE FROM schema_migrations WHERE version = 21;
            INSERT INTO shifts(id, company_id, fiscal_register_id, state, opened_at_utc, dps_shift_id)
            VALUES ('s1', '{_company.Id}', '{_registrar.Id}', 'closed', '{At(0)}', '77'),
                   ('s2', '{_company.Id}', '{_registrar.Id}', 'closed', '{At(1)}', '77');
            """);
        new LocalDataStore(Path.Combine(_directory, "brilelor.db")).Initialize();
        // COUNT skips nulls, so "1|21" means only one of the two shifts received an import_key and
        // the highest recorded version is 21 again.
        Assert.Equal("1|21", Sql("SELECT COUNT(import_key) || '|' || (SELECT MAX(version) FROM schema_migrations) FROM shifts;"));
    }

    /// <summary>
    /// Runs a batch on a separate connection and returns the first value only when it is a string.
    /// Queries append || '' so that numbers come back as text; batches that return no row give
    /// null.
    /// </summary>
    private string? Sql(string text)
    {
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(_directory, "brilelor.db"));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = text;
        return command.ExecuteScalar() as string;
    }

    [Fact]
    public void Company_registrar_and_cashier_round_trip_with_owner_checks()
    {
        Assert.Single(_store.GetCompanies(Owner));
        Assert.Empty(_store.GetCompanies(OtherOwner));
        // The correct fiscal number under the wrong owner still gives null, so registrar lookup is
        // scoped by owner.
        Assert.Null(_store.GetRegistrar(OtherOwner, _company.Id, FiscalNumber));
        Assert.Equal(("Каса 1", "key-a.pfx", (string?)null, true), (_registrar.PointName, _registrar.CertificateFileName, _registrar.Ipn, _registrar.IsActive));

        // Offline session values written here are read back by id, with nextOfflineSequence
        // surfacing as OfflineSequence.
        _store.SaveRegistrarExchange(_registrar.Id, stateJson: """{"ShiftState":1}""", offlineSessionId: "S1", offlineSeed: "seed", nextOfflineSequence: 7);
        _store.SetManualOffline(_registrar.Id, false);
        var saved = _store.GetRegistrarById(_registrar.Id)!;
        Assert.Equal(("S1", "seed", 7L, false), (saved.OfflineSessionId, saved.OfflineSeed, saved.OfflineSequence, saved.ManualOffline));

        var certificateId = _store.GetCompanyWorkspace(Owner, _company.Id)!.Certificates.Single().Id;
        // Each failure has its own result: another owner gives NotFound, a missing certificate
        // gives InvalidSelection, and a new cashier without a password gives PasswordRequired.
        // Only the complete call saves and returns the login username through the out parameter.
        Assert.Equal(CashierSaveResult.NotFound, _store.SaveCashier(OtherOwner, _company.Id, null, "kasir", "secret-1", certificateId, _registrar.Id, "Іван", out _));
        Assert.Equal(CashierSaveResult.InvalidSelection, _store.SaveCashier(Owner, _company.Id, null, "kasir", "secret-1", null, _registrar.Id, "Іван", out _));
        Assert.Equal(CashierSaveResult.PasswordRequired, _store.SaveCashier(Owner, _company.Id, null, "kasir", null, certificateId, _registrar.Id, "Іван", out _));
        Assert.Equal(CashierSaveResult.Saved, _store.SaveCashier(Owner, _company.Id, null, "kasir", "secret-1", certificateId, _registrar.Id, "Іван", out var username));

        // A login must match username, password and the registrar's fiscal number; a wrong
        // password or another fiscal number each give null.
        var login = _store.AuthenticateCashier(username, "secret-1", FiscalNumber)!;
        Assert.Equal((_company.Id, Owner, _registrar.Id, "key-a.pfx", "Іван"), (login.CompanyId, login.OwnerIdentityId, login.FiscalRegisterId, login.CertificateFileName, login.HolderName));
        Assert.Null(_store.AuthenticateCashier(username, "wrong", FiscalNumber));
        Assert.Null(_store.AuthenticateCashier(username, "secret-1", "4000000002"));
        Assert.Equal(login, _store.GetCashierLoginRecord(login.UserId));
        Assert.Single(_store.GetCompanyCashierLoginRecords(Owner, _company.Id));
        Assert.Empty(_store.GetCompanyCashierLoginRecords(OtherOwner, _company.Id));
        // The expiry given at creation as 03:04:05 UTC comes back two hours later and without an
        // offset, so the store reformats the stored value rather than returning the raw text.
        Assert.Equal("2030-01-02 05:04:05", _store.GetCashierCertificateExpiresAt(login.UserId));
        Assert.Equal("key-a.pfx", _store.GetCompanyCertificateFileName(Owner, _company.Id, certificateId));
        Assert.Null(_store.GetCompanyCertificateFileName(OtherOwner, _company.Id, certificateId));

        _store.SaveCertificateDisplayMetadata(Owner, _company.Id, certificateId, "Тестовий ЦСК", null);
        Assert.Null(_store.GetCompanyWorkspace(OtherOwner, _company.Id));
        var workspace = _store.GetCompanyWorkspace(Owner, _company.Id)!;
        var user = workspace.Users.Single();
        // The workspace row ties the cashier to the registrar's fiscal number, and reports no
        // username conflict because only one cashier exists.
        Assert.Equal((FiscalNumber, true, false), (user.FiscalNumber, user.IsShiftOpen, user.HasUsernameConflict));
        Assert.Equal("Тестовий ЦСК", workspace.Certificates.Single().IssuerCommonName);
        // The seeded registrar is the only active registrar using this certificate.
        Assert.Equal(new[] { FiscalNumber }, _store.GetActiveFiscalNumbersForCertificate(_company.Id, certificateId));
    }

    [Fact]
    public void Tax_codes_create_update_delete_with_conflict_and_not_found()
    {
        // A new company starts with the no-VAT letters А to Д.
        var defaults = _store.GetCompanyTaxCodes(_company.Id);
        // Letters are joined in the order the store returns them, so this assertion also checks
        // that order.
        Assert.Equal("АБВГД", string.Concat(defaults.Select(code => code.Letter)));
        // The lower-case е is stored upper-cased as Е, which is why the next create with Е
        // conflicts.
        var vat = _store.CreateCompanyTaxCode(Owner, _company.Id, new TaxCodeSaveRequest("е", "vat", 20m, []));
        Assert.Equal("Е", vat.Letter);
        Assert.Throws<TaxCodeConflictException>(() => _store.CreateCompanyTaxCode(Owner, _company.Id, new TaxCodeSaveRequest("Е", "vat", 7m, [])));
        var group = _store.CreateCompanyTaxCode(Owner, _company.Id, new TaxCodeSaveRequest("Ж", "compound", 0m, ["А", "Е"]));
        Assert.Equal("АЕ", string.Concat(group.Components.Select(component => component.Letter)));

        Assert.Equal(7m, _store.UpdateCompanyTaxCode(Owner, _company.Id, vat.Id, new TaxCodeSaveRequest("Е", "vat", 7m, [])).Rate);
        // Renaming the default А code to Б collides with the existing Б code.
        Assert.Throws<TaxCodeConflictException>(() => _store.UpdateCompanyTaxCode(Owner, _company.Id, defaults[0].Id, new TaxCodeSaveRequest("Б", "noVat", 0m, [])));
        Assert.Throws<TaxCodeNotFoundException>(() => _store.UpdateCompanyTaxCode(Owner, _company.Id, "missing", new TaxCodeSaveRequest("З", "noVat", 0m, [])));
        // Deleting Е is refused while the compound Ж still lists it. Once Ж is deleted, only the
        // five defaults plus Е remain.
        Assert.Throws<TaxCodeConflictException>(() => _store.DeleteCompanyTaxCode(Owner, _company.Id, vat.Id));
        // A wrong owner is reported as the company not being found, not as a missing code.
        Assert.Throws<TaxCodeCompanyNotFoundException>(() => _store.DeleteCompanyTaxCode(OtherOwner, _company.Id, group.Id));
        _store.DeleteCompanyTaxCode(Owner, _company.Id, group.Id);
        Assert.Throws<TaxCodeNotFoundException>(() => _store.DeleteCompanyTaxCode(Owner, _company.Id, group.Id));
        Assert.Equal("АБВГДЕ", string.Concat(_store.GetCompanyTaxCodes(_company.Id).Select(code => code.Letter)));
    }

    /// <summary>
    /// Expected values list fiscal numbers newest first. Receipts include the open-shift document
    /// O-1, reports hold only Z-1, and the sale type drops O-1. Search matches part of a fiscal
    /// number regardless of case: "10" finds 102 and 101, and "z" finds Z-1.
    /// </summary>
    [Theory]
    [InlineData("receipts", null, null, "102,101,O-1")]
    [InlineData("reports", null, null, "Z-1")]
    [InlineData("receipts", "sale", null, "102,101")]
    [InlineData(null, null, "10", "102,101")]
    [InlineData(null, null, "z", "Z-1")]
    public void History_documents_found_by_page_type_and_search(string? kind, string? type, string? search, string expected)
    {
        SeedHistory();
        // The final argument requests a total count; with a page size of 10, every match fits, so
        // TotalCount equals the item count.
        var page = _store.ListRegisterDocumentsPage(Owner, _company.Id, FiscalNumber, null, null, kind, type, search, null, null, 10, true);
        Assert.Equal(expected, string.Join(",", page.Items.Select(item => item.FiscalNumber)));
        Assert.Equal(page.Items.Count, page.TotalCount);
        Assert.Empty(_store.ListRegisterDocumentsPage(OtherOwner, _company.Id, FiscalNumber, null, null, kind, type, search, null, null, 10, true).Items);
    }

    private (string ShiftId, string ZReportId) SeedHistory()
    {
        // The same shift is upserted twice: first while open, then with closing numbers and a
        // close time. The second call updates the existing row rather than adding one, so a single
        // shift with import key 77 results.
        _store.UpsertHistoryShift(new HistoryShiftInsert(_company.Id, _registrar.Id, "5", "77", "O-1", null!, null!, At(0), null!, "Іван", null!, false));
        _store.UpsertHistoryShift(new HistoryShiftInsert(_company.Id, _registrar.Id, "5", "77", "O-1", "C-1", "Z-1", At(0), At(60), "Іван", "Іван", false));
        var shiftId = _store.ListRegisterShifts(Owner, _company.Id, FiscalNumber).Single().Id;
        Import("open-shift", "O-1", 0, shiftId);
        Import("sale", "101", 10, shiftId);
        Import("sale", "102", 20, shiftId);
        // Imports open-shift O-1 at minute 0, sales 101 and 102 at minutes 10 and 20, and the
        // Z-report at minute 59. The Z-report id is returned for content lookups.
        return (shiftId, Import("zrep", "Z-1", 59, shiftId));
    }

    [Fact]
    public void History_shift_upsert_paging_and_document_content()
    {
        var (shiftId, zReportId) = SeedHistory();
        // Another document with fiscal number 101 on the same registrar is refused, even with a
        // different id and time.
        Assert.False(_store.SaveImportedHistoryDocument(new HistoryDocumentInsert(
            "dup", _company.Id, _registrar.Id, null, null, "sale", null, null, null, "101", null, At(5), null, "sha", Check(1m))));

        // The search "z-" matches the shift through its Z-report number. ImportedDocumentCount is
        // 4, counting the documents from SeedHistory.
        var shift = _store.ListRegisterShiftsPage(Owner, _company.Id, FiscalNumber, null, null, "z-", null, null, 10, true);
        Assert.Equal((1L, "closed", "Z-1", 4, "77"), (shift.TotalCount, shift.Items[0].State, shift.Items[0].ZReportFiscalNumber, shift.Items[0].ImportedDocumentCount, shift.Items[0].ImportKey));
        // No shift matches when the time argument is minute 1, one minute after this shift opened.
        Assert.Empty(_store.ListRegisterShifts(Owner, _company.Id, FiscalNumber, DateTimeOffset.Parse(At(1), CultureInfo.InvariantCulture)));

        // With a page size of 1 and no total requested, HasMore is set and TotalCount stays null.
        // The next page uses the last item's date and id as its cursor and returns the remaining
        // receipts, 101 then O-1.
        var first = _store.ListRegisterDocumentsPage(Owner, _company.Id, FiscalNumber, null, null, "receipts", null, null, null, null, 1, false);
        Assert.True(first.HasMore);
        Assert.Null(first.TotalCount);
        var last = first.Items[0];
        var second = _store.ListRegisterDocumentsPage(Owner, _company.Id, FiscalNumber, null, null, "receipts", null, null,
            DateTimeOffset.Parse(last.DocumentDateUtc, CultureInfo.InvariantCulture), last.Id, 5, false);
        Assert.Equal("101,O-1", string.Join(",", second.Items.Select(item => item.FiscalNumber)));
        Assert.False(second.HasMore);
        // With the last two arguments at 1 and 1, the result is the single receipt 101, the second
        // newest.
        Assert.Equal(new[] { "101" }, _store.ListRegisterDocuments(Owner, _company.Id, FiscalNumber, null, null, "receipts", 1, 1).Select(item => item.FiscalNumber));

        var content = _store.GetHistoryDocument(Owner, _company.Id, zReportId)!;
        // The Z-report's content carries its shift's opening time, its registrar, and the total 10
        // read from the payload.
        Assert.Equal((At(0), _registrar.Id, "10"), (content.ShiftOpenedAtUtc, content.FiscalRegisterId, content.Document.TotalSum));
        Assert.Null(_store.GetHistoryDocument(OtherOwner, _company.Id, zReportId));
        // Only numbers already stored for the registrar come back, so the unknown 999 is dropped.
        Assert.Equal(new[] { "101" }, _store.FindExistingHistoryDocumentNumbers(_registrar.Id, ["101", "999"]));

        // Storno 103 names 101 in ORDERSTORNUM, so the filtered list below shows 101 as storned.
        Import("storno", "103", 30, shiftId, Check(10m, stornoOf: "101"));
        var (documents, total) = _store.ListRegisterDocumentsByFilter(Owner, _company.Id, FiscalNumber, null, null, "10", [3, 10], true, 0, 10);
        Assert.Equal(3, total);
        Assert.Equal(new[] { "103:False", "102:False", "101:True" }, documents.Select(item => item.FiscalNumber + ":" + item.Storned));
        Assert.Equal(2, _store.ListRefundOriginDocuments(Owner, _company.Id, FiscalNumber, DateTimeOffset.Parse(At(0), CultureInfo.InvariantCulture), DateTimeOffset.Parse(At(60), CultureInfo.InvariantCulture)).Count);
        // Between minutes 0 and 15, the last receipt is 101 at minute 10; 102 at minute 20 falls
        // outside the range.
        Assert.Equal(("101", DateTimeOffset.Parse(At(10), CultureInfo.InvariantCulture)), _store.GetLastShiftReceipt(_registrar.Id, DateTimeOffset.Parse(At(0), CultureInfo.InvariantCulture), DateTimeOffset.Parse(At(15), CultureInfo.InvariantCulture)) is { } receipt ? (receipt.FiscalNumber, receipt.CreatedAt) : default);
    }

    [Fact]
    public void Fiscal_document_queue_delivery_and_uncertain_documents()
    {
        SaveDocument("open-shift", "pending", 3, 0);
        SaveDocument("cash-in", "pending", 2, 1, total: 100m);
        SaveDocument("sale", "uncertain", 4, 2);
        // Pending documents come back by local number, 2 before 3, regardless of insert order; the
        // uncertain sale with number 4 is not pending.
        Assert.Equal(new[] { 2L, 3L }, _store.GetPendingDocuments(_registrar.Id).Select(item => item.LocalNumber!.Value));
        // Sums the cash-in documents inside the range: one document totalling 100.
        Assert.Equal((100m, 1), _store.GetShiftServiceTotals(_registrar.Id, "cash-in", DateTimeOffset.Parse(At(0), CultureInfo.InvariantCulture), DateTimeOffset.Parse(At(5), CultureInfo.InvariantCulture)));
        Assert.Equal(DateTimeOffset.Parse(At(0), CultureInfo.InvariantCulture), _store.GetLatestShiftOpeningTime(_registrar.Id));
        // The uncertain sale has local number 4, so the check is true from 4 and false from 5.
        Assert.True(_store.HasUncertainDocumentFrom(_registrar.Id, 4));
        Assert.False(_store.HasUncertainDocumentFrom(_registrar.Id, 5));

        var uncertain = _store.GetUncertainDocuments(_registrar.Id).Single();
        // Resolving sets the delivery status and assigns fiscal number F-4, which FindDocument
        // then uses to find the document.
        _store.ResolveUncertainDocument(uncertain.Id, "acknowledged", "F-4");
        Assert.Equal("acknowledged", _store.FindDocument(_registrar.Id, "F-4")!.DeliveryStatus);
        // The two pending documents keep the registrar undelivered until they are marked
        // acknowledged; the count with onlyPending false includes all three.
        Assert.True(_store.HasUndeliveredDocuments(_registrar.Id));
        _store.MarkDocumentsAcknowledged(_store.GetPendingDocuments(_registrar.Id).Select(item => item.Id).ToArray(), At(9));
        Assert.False(_store.HasUndeliveredDocuments(_registrar.Id));
        Assert.Equal(3, _store.CountDocuments(_registrar.Id, onlyPending: false));

        // The opening cash of a later shift replays from the last Z-report's stored balance.
        SaveDocument("zrep", "acknowledged", 5, 10, "Z-9");
        Assert.True(_store.SaveZReportCashBalance(_registrar.Id, "Z-9", 50m));
        SaveDocument("cash-in", "acknowledged", 6, 11, "F-6", total: 20m);
        // The 50 stored on Z-9 plus the later cash-in of 20 gives 70 as the opening cash for a
        // shift at minute 12.
        Assert.Equal(70m, _store.GetOrCreateShiftOpeningCashBalance(_registrar.Id, DateTimeOffset.Parse(At(12), CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void Licence_ticket_state_and_session_are_saved_and_read_back()
    {
        var received = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        // Saving a check result sets both ReceivedAt and SyncedAt to the received time; the later
        // attempt moves only LastAttemptAt, one hour on.
        _store.SaveLicenseCheckResult(_registrar.Id, new BrilelorLicenseCheckRecord("ticket-1", received, received.AddDays(30), false, "monthly", true, "active", null));
        _store.RecordLicenseCheckAttempt(_registrar.Id, received.AddHours(1));
        var state = _store.GetLicenseTicketState(_registrar.Id);
        Assert.Equal(("ticket-1", received, received, received.AddHours(1), "active"), (state.Ticket, state.ReceivedAt, state.SyncedAt, state.LastAttemptAt, state.Status));
        Assert.Equal((true, "monthly"), (_store.GetCompanyWorkspace(Owner, _company.Id)!.Registers.Single().LicenseAllowed, _store.GetCompanyWorkspace(Owner, _company.Id)!.Registers.Single().LicenseType));

        _store.BeginLicenseSession(_registrar.Id, "s1");
        // Only the current session id is accepted, so s0 is refused and s1 is accepted. A repeated
        // success for s1 is refused unless offlineAllowed is passed, and that accepted call leaves
        // the licence state as allowed.
        Assert.False(_store.CompleteLicenseCheck(_registrar.Id, "s0", true, null, null));
        Assert.True(_store.CompleteLicenseCheck(_registrar.Id, "s1", false, "blocked", "https://pay.invalid"));
        Assert.False(_store.CompleteLicenseCheck(_registrar.Id, "s1", success: true, status: "active", paymentUrl: null));
        Assert.True(_store.CompleteLicenseCheck(_registrar.Id, "s1", success: true, status: "active", paymentUrl: null, offlineAllowed: true));
        Assert.Equal("allowed", _store.GetRegistrarById(_registrar.Id)!.LicenseState);
    }

    [Fact]
    public void Outbox_enqueue_summary_delivery_and_requeue()
    {
        var now = DateTimeOffset.UtcNow;
        _store.EnqueueOutbox(_company.Id, "shift-closure", "{}", "queued");
        _store.EnqueueOutbox(_company.Id, "shift-closure", "[]", "queued");
        _store.EnqueueOutbox(_company.Id, "shift-closure-needs-data", "{}", "needs-attention", "Немає даних");
        // The summary counts two queued events and one needing attention; its third field carries
        // that event's message.
        Assert.Equal(new BrilelorOutboxSummary(2, 1, "Немає даних"), _store.GetBrilelorOutboxSummary(_company.Id));

        // Both new shift-closure events are due one second from now; the needs-attention event has
        // another type.
        var due = _store.GetDueOutboxEvents("shift-closure", now.AddSeconds(1));
        Assert.Equal(2, due.Count);
        _store.MarkOutboxDelivered(due[0].EventId);
        // The failed event stays queued, with its next attempt 15 minutes away and error 503. It
        // is therefore not due at one minute but is due at sixteen, with one attempt recorded.
        _store.MarkOutboxFailed(due[1].EventId, "queued", now.AddMinutes(15), "503");
        Assert.Empty(_store.GetDueOutboxEvents("shift-closure", now.AddMinutes(1)));
        Assert.Equal(1, _store.GetDueOutboxEvents("shift-closure", now.AddMinutes(16)).Single().Attempts);
        // The delivered event leaves the summary, and the third field now shows the failure
        // message 503.
        Assert.Equal(new BrilelorOutboxSummary(1, 1, "503"), _store.GetBrilelorOutboxSummary(_company.Id));

        _store.RequeueOutboxForCompany(_company.Id);
        // Requeueing returns the needs-attention event to queued and clears the message, so two
        // events are queued and none need attention.
        Assert.Equal(new BrilelorOutboxSummary(2, 0, null!), _store.GetBrilelorOutboxSummary(_company.Id));
        Assert.Single(_store.GetDueOutboxEvents("shift-closure", now.AddSeconds(1)));
    }
}
