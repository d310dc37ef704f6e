/*
 * Issues and checks in-memory bearer sessions for cashiers. Login authenticates against the store
 * and creates a session with an access token valid for 12 hours and a refresh token valid for 7
 * days. Only SHA-256 hashes of the tokens are kept, as keys in two dictionaries that share one
 * session record. Authenticate looks up an access token, and Refresh consumes a refresh token to
 * issue a new pair. Logout and revocation remove both entries of a session.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Brilelor.Windows.Infrastructure;

public sealed class CashierSessionManager
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(12);
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(7);
    /// <summary>
    /// Keyed by the access-token hash. The same session object is also stored under its
    /// refresh-token hash in _refreshSessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, CashierSession> _accessSessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CashierSession> _refreshSessions = new(StringComparer.Ordinal);
    private readonly LocalDataStore _store;
    private const string CashierRole = "CHIEFCASHIER";
    public CashierSessionManager(LocalDataStore store) { _store = store; }
    public CashierTokenResponse? Login(string username, string password, string fiscalNumber)
    {
        var user = _store.AuthenticateCashier(username, password, fiscalNumber);
        return user is null ? null : CreateSession(user);
    }
    public CashierLoginRecord? Authenticate(string bearerToken)
    {
        if (string.IsNullOrWhiteSpace(bearerToken))
            return null;
        var hash = HashToken(bearerToken);
        if (!_accessSessions.TryGetValue(hash, out var session))
            return null;
        if (session.AccessExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            // Only the access token ends here; its refresh token stays valid for its own lifetime.
            _accessSessions.TryRemove(hash, out _);
            return null;
        }
        // The user record is reloaded from the store on every call rather than taken from the
        // session, so it reflects the store's current state.
        return _store.GetCashierLoginRecord(session.User.UserId);
    }
    public CashierTokenResponse? Refresh(string refreshToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
            return null;
        var hash = HashToken(refreshToken);
        if (!_refreshSessions.TryGetValue(hash, out var session))
            return null;
        // An expired refresh token removes both of the session's entries.
        if (session.RefreshExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            Remove(session);
            return null;
        }
        var user = _store.GetCashierLoginRecord(session.User.UserId);
        if (user is null)
        {
            Remove(session);
            return null;
        }
        // The old pair is removed before a new one is made, so each refresh token works once and
        // its old access token stops working too.
        Remove(session);
        return CreateSession(user);
    }
    public void Logout(string bearerToken)
    {
        if (string.IsNullOrWhiteSpace(bearerToken))
            return;
        // The session is found by the access token, and Remove then drops its refresh token as
        // well. An unknown token is ignored.
        if (_accessSessions.TryGetValue(HashToken(bearerToken), out var session))
            Remove(session);
    }

    public void RevokeUserSessions(string userId)
    {
        // Revocation scans refresh sessions, which outlive their access tokens; Remove also drops
        // each paired access token. ToArray snapshots before removing.
        foreach (var session in _refreshSessions.Values.Where(item => item.User.UserId == userId).ToArray())
            Remove(session);
    }

    public void RevokeCompanySessions(string companyId)
    {
        // This matches the CompanyId captured in the session when it was created.
        foreach (var session in _refreshSessions.Values.Where(item => item.User.CompanyId == companyId).ToArray())
            Remove(session);
    }
    private CashierTokenResponse CreateSession(CashierLoginRecord user)
    {
        var now = DateTimeOffset.UtcNow;
        // Truncates to whole seconds, so 10:00:05.734 becomes 10:00:05 and Issued and Expires
        // carry no fractional part.
        now = new DateTimeOffset(now.UtcTicks - (now.UtcTicks % TimeSpan.TicksPerSecond), TimeSpan.Zero);
        var accessToken = CreateToken();
        var refreshToken = CreateToken();
        // The plain tokens exist only in the returned response.
        var session = new CashierSession(user, HashToken(accessToken), HashToken(refreshToken), now.Add(AccessLifetime), now.Add(RefreshLifetime));
        _accessSessions[session.AccessTokenHash] = session;
        _refreshSessions[session.RefreshTokenHash] = session;
        // Expired tokens are swept only here, on each new login or refresh, so stale entries
        // stay until the next session is created or the token is presented. An expired access
        // token leaves its refresh token, which goes when its own lifetime ends.
        foreach (var expired in _accessSessions.Values.Where(item => item.AccessExpiresAtUtc <= now).ToArray())
            _accessSessions.TryRemove(expired.AccessTokenHash, out _);
        foreach (var expired in _refreshSessions.Values.Where(item => item.RefreshExpiresAtUtc <= now).ToArray())
            Remove(expired);
        var (firstName, lastName) = SplitHolderName(user.HolderName);
        return new CashierTokenResponse(
            accessToken,
            "bearer",
            (int)AccessLifetime.TotalSeconds,
            refreshToken,
            user.Username,
            user.UserId,
            CashierRole,
            now.UtcDateTime,
            session.AccessExpiresAtUtc.UtcDateTime,
            firstName,
            lastName,
            user.CompanyId);
    }

    /// <summary>
    /// The first word becomes the last name and the second the first name; any further words are
    /// dropped. "Smith John Paul" gives ("John", "Smith"), a one-word name gives an empty first
    /// name, and null gives two empty strings.
    /// </summary>
    private static (string FirstName, string LastName) SplitHolderName(string holderName)
    {
        var parts = (holderName ?? "").Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return (parts.Length > 1 ? parts[1] : "", parts.Length > 0 ? parts[0] : "");
    }
    private void Remove(CashierSession session)
    {
        _accessSessions.TryRemove(session.AccessTokenHash, out _);
        _refreshSessions.TryRemove(session.RefreshTokenHash, out _);
    }
    /// <summary>
    /// 32 bytes from the cryptographic generator, written as 64 uppercase hex characters.
    /// </summary>
    private static string CreateToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Hex of SHA-256 over the token's UTF-8 bytes, and this string is the dictionary key.
    /// </summary>
    private static string HashToken(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    private sealed record CashierSession(CashierLoginRecord User, string AccessTokenHash, string RefreshTokenHash, DateTimeOffset AccessExpiresAtUtc, DateTimeOffset RefreshExpiresAtUtc);
}
