/*
 * Declares signing of content into an attached signature with a stored key, and reading back
 * verified content.
 */
namespace Brilelor.Windows.Infrastructure;

public interface IFiscalSigner
{
    byte[] SignAttached(byte[] content, EncryptedCertificateStore.StoredKeyContainer key, bool qualifiedTimestamp);
    byte[] ExtractVerifiedContent(byte[] signed);
}
