/*
 * Builds cashier display data from a stored company certificate. The store maps the owner, company
 * and certificate ids to a file name, the encrypted store loads that file, and the inspector reads
 * the holder's names from the container.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed class CashierCertificateHolderReader
{
    private readonly LocalDataStore _store;
    private readonly EncryptedCertificateStore _certificates;
    private readonly UapkiCertificateInspector _inspector;

    public CashierCertificateHolderReader(
        LocalDataStore store,
        EncryptedCertificateStore certificates,
        UapkiCertificateInspector inspector)
    {
        _store = store;
        _certificates = certificates;
        _inspector = inspector;
    }

    public CashierCertificateHolder? Read(string ownerIdentityId, string companyId, string certificateId)
    {
        var fileName = _store.GetCompanyCertificateFileName(ownerIdentityId, companyId, certificateId);
        // A blank or missing file name means no certificate is on record, so null is returned
        // before the certificate store is touched.
        if (string.IsNullOrWhiteSpace(fileName))
            return null;
        var container = _certificates.Load(fileName);
        var holder = _inspector.ReadHolder(container);
        // The suggested login is built from the holder's surname and given name, in that order.
        return new CashierCertificateHolder(holder.FullName, CashierLoginFormatter.SuggestLogin(holder.Surname, holder.GivenName));
    }
}

public sealed record CashierCertificateHolder(string FullName, string SuggestedLogin);
