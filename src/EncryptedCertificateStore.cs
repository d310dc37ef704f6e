/*
 * Stores a key container with its password, an optional certificate and an optional key id as
 * DPAPI-encrypted files in the certificates directory, scoped to the current Windows user. Save
 * picks a new random file name and returns it, and callers pass that name back to Update, Load and
 * Delete, which act only on a bare name ending in the .pfx.dpapi extension. WriteProtectedPayload
 * builds the length-prefixed layout that both Save and Update write. Load decrypts a file and
 * checks for the magic header to choose between the length-prefixed reader and the
 * container-then-password reader.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Brilelor.Windows.Infrastructure;

public sealed class EncryptedCertificateStore
{
    private readonly BrilelorDataPaths dataPaths;
    private const string EncryptedExtension = ".pfx.dpapi";

    public EncryptedCertificateStore(BrilelorDataPaths dataPaths)
    {
        this.dataPaths = dataPaths;
    }

    // Version 2 stores the key container, certificate, key id and password
    // behind a magic header and length prefixes, protected with DPAPI.
    // Version 1 was: int32 container length, container bytes, UTF-8 password.
    private static ReadOnlySpan<byte> PayloadMagic => "FOPOKEY2"u8;

    /// <summary>
    /// The GUID gives 32 hex digits plus the extension, so the file is new and has no earlier
    /// content to protect. The payload is written straight to it, and on any failure the catch
    /// deletes the partial file and rethrows.
    /// </summary>
    public string Save(byte[] container, string password, byte[]? certificate = null, string? keyId = null)
    {
        var fileName = $"{Guid.NewGuid():N}{EncryptedExtension}";
        var filePath = Path.Combine(dataPaths.Certificates, fileName);

        try
        {
            WriteProtectedPayload(filePath, container, password, certificate, keyId, atomic: false);
            return fileName;
        }
        catch
        {
            if (File.Exists(filePath))
                File.Delete(filePath);

            throw;
        }
    }

                /// <summary>
                /// The name is validated and the file must already exist. The payload is then
                /// written to a temp file and moved over it, so a failure keeps the previous
                /// contents.
                /// </summary>
                public void Update(string fileName, byte[] container, string password, byte[] certificate, string keyId)
                {
                        ValidateFileName(fileName);

                        var filePath = Path.Combine(dataPaths.Certificates, fileName);
                        if (!File.Exists(filePath))
                                throw new FileNotFoundException("The protected key container was not found.", filePath);

                        WriteProtectedPayload(filePath, container, password, certificate, keyId, atomic: true);
                }
    public StoredKeyContainer Load(string fileName)
    {
        ValidateFileName(fileName);

        var raw = File.ReadAllBytes(Path.Combine(dataPaths.Certificates, fileName));
        byte[]? payload = null;

        try
        {
            payload = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
            // Fewer than four bytes cannot hold even the container-then-password length prefix, so
            // such payloads are rejected before either reader runs.
            if (payload.Length < 4)
                throw new InvalidDataException("The protected certificate payload is invalid.");

            if (payload.AsSpan().StartsWith(PayloadMagic))
                return ReadVersion2Payload(payload);

            return ReadLegacyPayload(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            if (payload is not null)
                CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static StoredKeyContainer ReadVersion2Payload(byte[] payload)
    {
        // The header is the magic followed by three little-endian int32 lengths, for the
        // container, the certificate and the key id.
        var headerLength = PayloadMagic.Length + 12;
        if (payload.Length < headerLength)
            throw new InvalidDataException("The protected key payload is invalid.");

        var containerLength = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan()[PayloadMagic.Length..]);
        var certificateLength = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan()[(PayloadMagic.Length + 4)..]);
        var keyIdLength = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan()[(PayloadMagic.Length + 8)..]);

        // Each length is compared against the bytes left after the fields before it, using
        // subtraction so no sum of lengths can overflow. The container needs at least one byte,
        // while the certificate and key id may be empty. For example, a 100-byte payload has a
        // 20-byte header: a container of 50 passes (50 ≤ 80), but a certificate of 40 then fails
        // (40 > 30).
        if (containerLength <= 0 || certificateLength < 0 || keyIdLength < 0 ||
            containerLength > payload.Length - headerLength ||
            certificateLength > payload.Length - headerLength - containerLength ||
            keyIdLength > payload.Length - headerLength - containerLength - certificateLength)
        {
            throw new InvalidDataException("The protected key payload is invalid.");
        }

        var containerOffset = headerLength;
        var certificateOffset = containerOffset + containerLength;
        var keyIdOffset = certificateOffset + certificateLength;
        var passwordOffset = keyIdOffset + keyIdLength;

        // The password runs to the end and may be empty, as Save writes an empty password.
        if (passwordOffset > payload.Length)
            throw new InvalidDataException("The protected key payload is invalid.");

        var container = payload.AsSpan(containerOffset, containerLength).ToArray();
        // A stored length of zero reads back as null. A null or empty key id, or a null
        // certificate, passed to WriteProtectedPayload therefore comes back from Load as null.
        var certificate = certificateLength == 0 ? null : payload.AsSpan(certificateOffset, certificateLength).ToArray();
        var keyId = keyIdLength == 0 ? null : Encoding.UTF8.GetString(payload.AsSpan(keyIdOffset, keyIdLength));
        var password = Encoding.UTF8.GetString(payload.AsSpan(passwordOffset));

        return new StoredKeyContainer(container, password, certificate, keyId);
    }

    private static StoredKeyContainer ReadLegacyPayload(byte[] payload)
    {
        // In this layout an int32 little-endian container length is followed by the container
        // bytes, then the UTF-8 password running to the end.
        var containerLength = BinaryPrimitives.ReadInt32LittleEndian(payload);
        if (containerLength <= 0 || containerLength > payload.Length - 4)
            throw new InvalidDataException("The protected certificate payload is invalid.");

        var passwordOffset = 4 + containerLength;
        // This layout needs at least one password byte, so a payload that ends right after the
        // container is rejected.
        if (passwordOffset >= payload.Length)
            throw new InvalidDataException("The protected certificate payload is invalid.");

        var container = payload.AsSpan(4, containerLength).ToArray();
        var password = Encoding.UTF8.GetString(payload.AsSpan(passwordOffset));

        // This layout carries no certificate or key id, so both are returned as null.
        return new StoredKeyContainer(container, password, null, null);
    }

    private static void WriteProtectedPayload(
        string filePath,
        byte[] container,
        string password,
        byte[]? certificate,
        string? keyId,
        bool atomic)
    {
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        // A null certificate or key id becomes a zero-length field, so the header always holds
        // three lengths.
        var certificateBytes = certificate ?? [];
        var keyIdBytes = Encoding.UTF8.GetBytes(keyId ?? string.Empty);

        var headerLength = PayloadMagic.Length + 12;
        // Every byte is overwritten below, so skipping zero-initialization is harmless. For
        // example, a 1000-byte container, an 800-byte certificate, a 36-byte key id and a 12-byte
        // password give 20 + 1848 = 1868 bytes.
        var payload = GC.AllocateUninitializedArray<byte>(
            headerLength + container.Length + certificateBytes.Length + keyIdBytes.Length + passwordBytes.Length);

        PayloadMagic.CopyTo(payload);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan()[PayloadMagic.Length..], container.Length);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan()[(PayloadMagic.Length + 4)..], certificateBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan()[(PayloadMagic.Length + 8)..], keyIdBytes.Length);
        container.CopyTo(payload, headerLength);
        certificateBytes.CopyTo(payload, headerLength + container.Length);
        keyIdBytes.CopyTo(payload, headerLength + container.Length + certificateBytes.Length);
        passwordBytes.CopyTo(payload, headerLength + container.Length + certificateBytes.Length + keyIdBytes.Length);

        // In non-atomic mode the encrypted bytes go straight to the final path. In atomic mode
        // they go to a .tmp file that is then moved over the target.
        var tempPath = atomic ? filePath + ".tmp" : filePath;
        byte[]? encrypted = null;

        try
        {
            encrypted = ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(tempPath, encrypted);

            if (atomic)
                File.Move(tempPath, filePath, overwrite: true);
        }
        finally
        {
            // Only the buffers created here are zeroed. The caller's container and certificate
            // arrays are left as they are.
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(keyIdBytes);
            CryptographicOperations.ZeroMemory(payload);
            if (encrypted is not null)
                CryptographicOperations.ZeroMemory(encrypted);

            // The temp file is removed only in atomic mode, because otherwise tempPath is the real
            // output file.
            if (atomic && File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    private static void ValidateFileName(string fileName)
    {
        // The name must equal its own Path.GetFileName, so any directory part or rooted path
        // fails. It must also end with the extension, compared ignoring case.
        if (!string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal) ||
            !fileName.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The certificate file reference is invalid.");
        }
    }

    public void Delete(string fileName)
    {
        // The checks match ValidateFileName, but an invalid name is skipped silently instead of
        // throwing. File.Delete does not throw for a file that does not exist.
        if (string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal) &&
            fileName.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(Path.Combine(dataPaths.Certificates, fileName));
        }
    }

            /// <summary>
            /// From Load, Password is always a string, possibly empty, while Certificate and KeyId
            /// are null when stored empty or read from the container-then-password layout.
            /// </summary>
            public sealed record StoredKeyContainer(
                    byte[] Container,
                    string? Password,
                    byte[]? Certificate,
                    string? KeyId);
}
