/*
 * Keeps one API token per company identifier as a DPAPI-encrypted file in the certificates
 * directory from BrilelorDataPaths, bound to the current Windows user. HasToken, Save, Load and
 * Delete each turn the identifier into a file path through GetPath, which accepts only 32 hex
 * characters. Save and Load apply the same token shape rules on the way in and on the way out.
 * Both wipe their plaintext and ciphertext byte buffers in finally blocks, whether the call
 * succeeds or fails.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Brilelor.Windows.Infrastructure;

public sealed class EncryptedBrilelorTokenStore
{
    private readonly BrilelorDataPaths dataPaths;
    private const string EncryptedExtension = ".brilelor-token.dpapi";

    public EncryptedBrilelorTokenStore(BrilelorDataPaths dataPaths)
    {
        this.dataPaths = dataPaths;
    }

    public bool HasToken(string companyId) => File.Exists(GetPath(companyId));

    public void Save(string companyId, string token)
    {
        // A token must be 1 to 2048 characters long with no whitespace anywhere, so a value such
        // as "abc def" is rejected before any file is touched.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 2048 || token.Any(char.IsWhiteSpace))
            throw new ArgumentException("A valid Brilelor API token is required.", nameof(token));

        var plain = Encoding.UTF8.GetBytes(token);
        byte[]? encrypted = null;
        var filePath = GetPath(companyId);
        // The token is written to a sibling .tmp file and then moved over the target, so a failed
        // write leaves any earlier token file unchanged.
        var tempPath = filePath + ".tmp";

        try
        {
            encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(tempPath, encrypted);
            File.Move(tempPath, filePath, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (encrypted is not null) CryptographicOperations.ZeroMemory(encrypted);
            // This cleanup runs on success and on failure. After a successful move the temp file
            // no longer exists, so this only removes what a failed write left behind.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    public string Load(string companyId)
    {
        var raw = File.ReadAllBytes(GetPath(companyId));
        byte[]? plain = null;
        try
        {
            plain = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
            var token = Encoding.UTF8.GetString(plain);
            // The Save rules are checked again after decryption, so a file that decrypts to an
            // empty or whitespace-bearing string raises InvalidDataException instead of returning.
            if (string.IsNullOrWhiteSpace(token) || token.Length > 2048 || token.Any(char.IsWhiteSpace))
                throw new InvalidDataException("The protected Brilelor API token is invalid.");
            return token;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Delete(string companyId)
    {
        var filePath = GetPath(companyId);
        if (File.Exists(filePath)) File.Delete(filePath);
    }

    private string GetPath(string companyId)
    {
        // Only exactly 32 hexadecimal characters pass, which keeps path separators and dots out of
        // the file name built below.
        if (string.IsNullOrWhiteSpace(companyId) || companyId.Length != 32 || companyId.Any(character => !Uri.IsHexDigit(character)))
            throw new ArgumentException("The company identifier is invalid.", nameof(companyId));

        return Path.Combine(dataPaths.Certificates, companyId + EncryptedExtension);
    }
}
