using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace Brilelor.Windows.Infrastructure;

public sealed record CertificateMigrationResult(int ReEncrypted, int AlreadyEncrypted, int Skipped = 0);

/// <summary>
/// Maintenance jobs over the key files of EncryptedCertificateStore in a certificates folder:
/// protecting files still written as plain payloads, and changing the key containers' password.
/// </summary>
public sealed class CertificateMigrationService
{
    private const string StoreFilePattern = "*.pfx.dpapi";

    /// <summary>
    /// Protects with DPAPI the store files that still hold the payload in plain form (either payload
    /// layout), under the same name, so references in the database stay valid.
    /// </summary>
    public CertificateMigrationResult EncryptExistingCertificates(string certificatesDirectory)
    {
        var store = StoreFor(certificatesDirectory);
        var reEncrypted = 0;
        var alreadyEncrypted = 0;
        foreach (var path in Directory.GetFiles(certificatesDirectory, StoreFilePattern))
        {
            var raw = File.ReadAllBytes(path);
            try
            {
                CryptographicOperations.ZeroMemory(ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser));
                alreadyEncrypted++;
                continue;
            }
            catch (CryptographicException)
            {
            }

            // The protected copy is read back through the store before it replaces the plain file;
            // a file that is no payload is left as it is.
            var temporaryName = $"{Guid.NewGuid():N}.pfx.dpapi";
            var temporaryPath = Path.Combine(certificatesDirectory, temporaryName);
            File.WriteAllBytes(temporaryPath, ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
            CryptographicOperations.ZeroMemory(raw);
            try
            {
                store.Load(temporaryName);
            }
            catch (InvalidDataException)
            {
                File.Delete(temporaryPath);
                continue;
            }

            File.Move(temporaryPath, path, overwrite: true);
            reEncrypted++;
        }

        return new CertificateMigrationResult(reEncrypted, alreadyEncrypted);
    }

    /// <summary>
    /// Re-encrypts every stored key container whose password is <paramref name="oldPassphrase"/>
    /// with <paramref name="newPassphrase"/> and stores the new password with it.
    /// </summary>
    public CertificateMigrationResult ChangePassphrase(string certificatesDirectory, string oldPassphrase, string newPassphrase)
    {
        var store = StoreFor(certificatesDirectory);
        var reEncrypted = 0;
        var skipped = 0;
        foreach (var path in Directory.GetFiles(certificatesDirectory, StoreFilePattern))
        {
            var fileName = Path.GetFileName(path);
            EncryptedCertificateStore.StoredKeyContainer key;
            try
            {
                key = store.Load(fileName);
            }
            catch (Exception exception) when (exception is CryptographicException or InvalidDataException)
            {
                // A file this user cannot read (still unprotected, or protected for another user)
                // is left as it is, as --migrate-certificates leaves what it cannot protect.
                skipped++;
                continue;
            }

            if (!string.Equals(key.Password, oldPassphrase, StringComparison.Ordinal))
                continue;

            byte[] container;
            try
            {
                container = ChangePkcs12Password(key.Container, oldPassphrase, newPassphrase);
            }
            catch (CryptographicException)
            {
                // A container that is not PKCS#12 (any format UAPKI opens can be stored) is left
                // as it is and counted with the unreadable files.
                skipped++;
                continue;
            }

            store.Update(fileName, container, newPassphrase, key.Certificate ?? [], key.KeyId ?? string.Empty);
            reEncrypted++;
        }

        if (reEncrypted == 0)
            throw new CryptographicException("Поточний пароль не підходить до жодного збереженого ключа.");

        return new CertificateMigrationResult(reEncrypted, 0, skipped);
    }

    // The store reads and writes only its certificates folder.
    private static EncryptedCertificateStore StoreFor(string certificatesDirectory) =>
        new(new BrilelorDataPaths(certificatesDirectory, certificatesDirectory, certificatesDirectory, certificatesDirectory, certificatesDirectory));

    /// <summary>
    /// Rebuilds the PKCS#12 container bag by bag: shrouded keys and password-encrypted contents are
    /// encrypted again under the new password, everything else is copied as it is.
    /// </summary>
    private static byte[] ChangePkcs12Password(byte[] container, string oldPassword, string newPassword)
    {
        var info = Pkcs12Info.Decode(container, out _, skipCopy: true);
        if (info.IntegrityMode == Pkcs12IntegrityMode.Password && !info.VerifyMac(oldPassword))
            throw new CryptographicException("Пароль не підходить до файлу ключа.");

        var encryption = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10_000);
        var builder = new Pkcs12Builder();
        foreach (var contents in info.AuthenticatedSafe)
        {
            var passwordProtected = contents.ConfidentialityMode == Pkcs12ConfidentialityMode.Password;
            if (passwordProtected)
                contents.Decrypt(oldPassword);

            var copy = new Pkcs12SafeContents();
            foreach (var bag in contents.GetBags())
            {
                if (bag is not Pkcs12ShroudedKeyBag shroudedKey)
                {
                    copy.AddSafeBag(bag);
                    continue;
                }

                var privateKey = Pkcs8PrivateKeyInfo.DecryptAndDecode(oldPassword, shroudedKey.EncryptedPkcs8PrivateKey, out _);
                var reEncrypted = new Pkcs12ShroudedKeyBag(privateKey.Encrypt(newPassword, encryption), skipCopy: true);
                foreach (var attribute in shroudedKey.Attributes)
                    reEncrypted.Attributes.Add(attribute);
                copy.AddSafeBag(reEncrypted);
            }

            if (passwordProtected)
                builder.AddSafeContentsEncrypted(copy, newPassword, encryption);
            else
                builder.AddSafeContentsUnencrypted(copy);
        }

        if (info.IntegrityMode == Pkcs12IntegrityMode.Password)
            builder.SealWithMac(newPassword, HashAlgorithmName.SHA256, 10_000);
        else
            builder.SealWithoutIntegrity();
        return builder.Encode();
    }
}
