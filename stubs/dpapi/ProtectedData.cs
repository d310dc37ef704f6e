// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) off Windows: AES-256-GCM with a per-user key file.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly Lazy<byte[]> UserKey = new(LoadOrCreateUserKey);

    /// <summary>
    /// The output is not a DPAPI blob, so data protected by Windows DPAPI cannot be unprotected
    /// here, or the other way round.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var key = KeyFor(scope);

        // Layout: nonce, tag, ciphertext. The entropy is bound as associated data, so Unprotect
        // needs the same entropy.
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        var key = KeyFor(scope);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is invalid.");

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        // A wrong key, entropy or altered data throws AuthenticationTagMismatchException, a
        // CryptographicException, as DPAPI does.
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            plain,
            optionalEntropy);
        return plain;
    }

    /// <summary>
    /// LocalMachine throws here, while Windows DPAPI supports it.
    /// </summary>
    private static byte[] KeyFor(DataProtectionScope scope) =>
        scope == DataProtectionScope.CurrentUser
            ? UserKey.Value
            : throw new PlatformNotSupportedException("This DPAPI stand-in provides only the CurrentUser scope.");

    private static byte[] LoadOrCreateUserKey()
    {
        // ~/.local/share/brilelor-dpapi/user.key, readable by its owner only.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // This stub works only off Windows and throws on Windows, the reverse of the library's
        // ProtectedData, which throws PlatformNotSupportedException off Windows.
        if (OperatingSystem.IsWindows() || string.IsNullOrEmpty(home))
            throw new PlatformNotSupportedException("No per-user data folder for the DPAPI key.");

        var directory = Path.Combine(home, "brilelor-dpapi");
        var keyPath = Path.Combine(directory, "user.key");
        if (File.Exists(keyPath))
            return ReadKey(keyPath);

        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var tempPath = Path.Combine(directory, $"{Guid.NewGuid():N}.tmp");
        using (var stream = new FileStream(tempPath, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
        {
            stream.Write(RandomNumberGenerator.GetBytes(32));
        }

        try
        {
            // Without overwrite the move fails if another process made the key first; that key wins.
            File.Move(tempPath, keyPath, overwrite: false);
        }
        catch (IOException) when (File.Exists(keyPath))
        {
            File.Delete(tempPath);
        }

        return ReadKey(keyPath);
    }

    private static byte[] ReadKey(string keyPath)
    {
        var key = File.ReadAllBytes(keyPath);
        return key.Length == 32 ? key : throw new CryptographicException("The DPAPI stand-in key file is invalid.");
    }
}
