/*
 * Issues random bearer tokens for signed-in accounts, keeps only their SHA-256 hashes in memory
 * mapped to session records, and resolves tokens back to sessions until they expire. Create checks
 * its inputs, stores the hashed token and sweeps expired entries; Authenticate and Logout hash a
 * presented token the same way to find or drop its entry. A separate per-async-flow context sets a
 * current session for a while and restores the earlier one when the returned scope is disposed.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;

namespace Brilelor.Windows.Infrastructure;

public sealed class LocalAccountSessionManager
{
    public const string CookieName = "brilelor-local-account-session";
    /// <summary>
    /// Caps how far ahead expiresAtUtc may lie; Create allows one extra minute beyond it.
    /// </summary>
    private static readonly TimeSpan MaximumSessionLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// Keys are uppercase hex SHA-256 digests of tokens, so raw tokens are not held here.
    /// </summary>
    private readonly ConcurrentDictionary<string, LocalAccountSession> _sessions = new(StringComparer.Ordinal);

    public (string Token, LocalAccountSession Session) Create(
        string userId,
        string email,
        string? name,
        DateTimeOffset expiresAtUtc)
    {
        if (string.IsNullOrWhiteSpace(userId) || userId.Length > 200)
        {
            throw new ArgumentException("A valid BRILELOR account ID is required.", nameof(userId));
        }

        if (string.IsNullOrWhiteSpace(email) || email.Length > 254 || !new EmailAddressAttribute().IsValid(email))
        {
            throw new ArgumentException("A valid BRILELOR account email is required.", nameof(email));
        }

        var now = DateTimeOffset.UtcNow;
        // Example: with now at 12:00, an expiry after 12:00 and no later than 12:01 the next day
        // is accepted.
        if (expiresAtUtc <= now || expiresAtUtc > now.Add(MaximumSessionLifetime).AddMinutes(1))
        {
            throw new ArgumentOutOfRangeException(
                nameof(expiresAtUtc),
                "The BRILELOR login session expiry is invalid.");
        }

        // Email is stored trimmed and lowercased, though the checks above ran on the untrimmed
        // value.
        var session = new LocalAccountSession(userId, email.Trim().ToLowerInvariant(), name, expiresAtUtc);
        // 32 random bytes encode to 44 base64 characters; dropping the one '=' and swapping '+'
        // and '/' leaves a 43-character URL-safe token.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

        _sessions[HashToken(token)] = session;
        // Sweeping happens only here; otherwise expired sessions stay until a lookup finds them.
        RemoveExpired(now);
        return (token, session);
    }

    public LocalAccountSession? Authenticate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var tokenHash = HashToken(token);
        if (!_sessions.TryGetValue(tokenHash, out var session))
        {
            return null;
        }

        // Expired entries found on lookup are removed, so later calls miss them at once.
        if (session.ExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            _sessions.TryRemove(tokenHash, out _);
            return null;
        }

        return session;
    }

    public void Logout(string? token)
    {
        // Invalidates only this loopback cookie/session.
        if (!string.IsNullOrWhiteSpace(token))
        {
            _sessions.TryRemove(HashToken(token), out _);
        }
    }

    private void RemoveExpired(DateTimeOffset now)
    {
        // ConcurrentDictionary enumeration tolerates removals made during the loop.
        foreach (var entry in _sessions)
        {
            if (entry.Value.ExpiresAtUtc <= now)
            {
                _sessions.TryRemove(entry.Key, out _);
            }
        }
    }

    private static string HashToken(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}

/// <summary>
/// Account identity is the high-level BRILELOR cloud identity selected at login.
/// </summary>
public sealed record LocalAccountSession(
    string UserId,
    string Email,
    string? Name,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Carries the already-authenticated high-level BRILELOR account identity through
/// the thin Windows client execution boundary.
/// </summary>
public sealed class LocalAccountExecutionContext
{
    private readonly AsyncLocal<LocalAccountSession?> _current = new();

    public LocalAccountSession? Current => _current.Value;

    public IDisposable Use(LocalAccountSession session)
    {
        var previous = _current.Value;
        _current.Value = session;
        // Restores the value captured on entry, so nested scopes unwind in reverse order.
        return new Scope(() => _current.Value = previous);
    }

    public IDisposable UseOwner(string ownerIdentityId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerIdentityId);
        // Builds a session with an empty email and no expiry.
        return Use(new LocalAccountSession(ownerIdentityId, string.Empty, null, DateTimeOffset.MaxValue));
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        private Action? _restore = restore;

        /// <summary>
        /// Interlocked.Exchange makes the restore run at most once, even if Dispose is called again
        /// or concurrently.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}
