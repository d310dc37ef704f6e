using System.Security.Cryptography;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// The secret the app signs bridge management requests with (HMAC-SHA256). A configured secret
/// wins (BRILELOR_APP_SECRET, then BRILELOR_MARIA_BRIDGE_SECRET); otherwise it is read from
/// app-secret.txt in the data directory, created there with 32 random bytes on first use.
/// </summary>
public sealed class AppSecretProvider(string directory, string? appSecret, string? mariaBridgeSecret)
{
    public const string FileName = "app-secret.txt";

    public string LoadOrCreate()
    {
        if (!string.IsNullOrWhiteSpace(appSecret))
            return appSecret.Trim();
        if (!string.IsNullOrWhiteSpace(mariaBridgeSecret))
            return mariaBridgeSecret.Trim();

        var path = Path.Combine(directory, FileName);
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } stored)
            return stored;

        Directory.CreateDirectory(directory);
        var created = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        File.WriteAllText(path, created);
        return created;
    }
}
