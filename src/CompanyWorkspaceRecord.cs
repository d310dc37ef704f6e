/*
 * Bundles one company with read-only lists of its registers, users, documents, shifts,
 * certificates and tax codes, plus two boolean settings, into one immutable value.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record CompanyWorkspaceRecord(
    CompanyRecord Company,
    IReadOnlyList<CompanyRegisterRecord> Registers,
    IReadOnlyList<CompanyUserRecord> Users,
    IReadOnlyList<CompanyDocumentRecord> Documents,
    IReadOnlyList<CompanyShiftRecord> Shifts,
    IReadOnlyList<CompanyCertificateRecord> Certificates,
    IReadOnlyList<TaxCodeRecord> TaxCodes,
    bool AutomaticCashWithdrawal,
    bool IgnoreOfflineChainLimit);
