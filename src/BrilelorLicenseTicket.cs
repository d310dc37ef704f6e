/*
 * Decides whether a registrar may keep working offline, from a signed licence ticket checked
 * against the local clock, and keeps those tickets fresh in the background. The verifier turns a
 * compact JWS string into a ticket only after its header, key and signature check out, and returns
 * null on any malformed or untrusted input. BrilelorLicensePolicy.Evaluate then maps a ticket, its
 * local receipt time and the current time to a decision without side effects. The refresh service
 * runs a pass every ten minutes: it evaluates each recently used registrar through the gate, and
 * for those judged due it starts a sync and waits for it before moving on.
 */
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Brilelor.Windows.Infrastructure;

public sealed record BrilelorLicenseDecision(
    BrilelorLicenseDecisionKind Kind,
    bool HasTicket,
    bool SyncDue,
    bool Perpetual,
    bool InRefreshWindow,
    bool Expired,
    string Reason)
{
    /// <summary>
    /// Result for a registrar with no stored ticket: licensing must still be checked, and a sync is
    /// marked due.
    /// </summary>
    public static BrilelorLicenseDecision NoTicket { get; } =
        new(BrilelorLicenseDecisionKind.NeedsCheck, false, true, false, false, false, "no ticket");

    /// <summary>
    /// Allowed decision with no ticket and no pending sync, carrying the reason "development".
    /// </summary>
    public static BrilelorLicenseDecision Bypassed { get; } =
        new(BrilelorLicenseDecisionKind.Allowed, false, false, false, false, false, "development");
}


/// <summary>
/// A licence ticket whose signature has been verified; Raw is the compact JWS as received.
/// </summary>
public sealed record BrilelorLicenseTicket(
    string Raw,
    string FiscalNumber,
    string Email,
    string LicenseType,
    string Status,
    bool Allowed,
    DateTimeOffset? ValidUntil,
    bool Unlimited,
    DateTimeOffset IssuedAt,
    string Nonce,
    BrilelorLicenseTicketPolicy Policy);

/// <summary>
/// Policy windows in hours, carried by the ticket. The 72-hour perpetual sync limit is the one the
/// fiscal messages name.
/// </summary>
public sealed record BrilelorLicenseTicketPolicy(
    double RefreshWindowHours,
    double PerpetualSyncHours,
    double RefreshIntervalHours)
{
    /// <summary>
    /// Fallback when a ticket has no policy object, or for each policy field that is missing,
    /// non-numeric, non-finite or not positive: 72-hour refresh window, 72-hour perpetual sync
    /// limit, 24-hour refresh interval.
    /// </summary>
    public static BrilelorLicenseTicketPolicy Default { get; } = new(72, 72, 24);
}

/// <summary>
/// The pure licensing decision, computed from a verified ticket and the
/// local clock.
/// </summary>
public static class BrilelorLicensePolicy
{
    /// <summary>
    /// Upper clamp for the refresh and perpetual-sync windows, so a ticket cannot grant more than
    /// 168 hours.
    /// </summary>
    public static readonly TimeSpan MaxPolicyWindow = TimeSpan.FromDays(7);
    /// <summary>
    /// Slack allowed before a backward clock jump counts: now must fall more than five minutes
    /// behind the latest known moment.
    /// </summary>
    public static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Checks run in a fixed order: no ticket, denied, clock rollback and sync age for perpetual
    /// tickets, then for term tickets a missing end date, rollback, period ended and refresh
    /// window. The first match returns. lastDocumentAt is optional and only raises the rollback
    /// baseline.
    /// </summary>
    public static BrilelorLicenseDecision Evaluate(
        BrilelorLicenseTicket? ticket,
        DateTimeOffset receivedAt,
        DateTimeOffset now,
        DateTimeOffset? lastDocumentAt = null)
    {
        if (ticket is null)
        {
            return BrilelorLicenseDecision.NoTicket;
        }

        var perpetual = ticket.Unlimited;

        if (!ticket.Allowed)
        {
            return new BrilelorLicenseDecision(
                BrilelorLicenseDecisionKind.Denied,
                HasTicket: true,
                SyncDue: true,
                perpetual,
                InRefreshWindow: false,
                Expired: false,
                "denied by Brilelor");
        }

        var refreshWindow = Hours(
            ticket.Policy.RefreshWindowHours,
            TimeSpan.FromHours(1),
            MaxPolicyWindow);
        var perpetualSyncWindow = Hours(
            ticket.Policy.PerpetualSyncHours,
            TimeSpan.FromHours(1),
            MaxPolicyWindow);
        // The interval is capped by the perpetual sync window, so a sync is requested no later
        // than the point where a perpetual ticket would be forced offline.
        var refreshInterval = Hours(
            ticket.Policy.RefreshIntervalHours,
            TimeSpan.FromMinutes(15),
            perpetualSyncWindow);
        // Positive when the issuer's clock was ahead of ours at receipt. Example: issued 12:05,
        // received 12:00 gives +5 min, so now 13:00 maps to 13:05 and elapsed is 1 h. When the
        // issuer was behind, no shift is applied and elapsed also counts the delivery delay.
        var localOffset = ticket.IssuedAt - receivedAt;
        var mappedNow = now + (localOffset > TimeSpan.Zero ? localOffset : TimeSpan.Zero);
        var localElapsed = mappedNow - ticket.IssuedAt;

        if (localElapsed < TimeSpan.Zero)
        {
            localElapsed = TimeSpan.Zero;
        }

        // Baseline for rollback detection is the latest of issue time, receipt time and the last
        // document time. Example: last document at 10:00, now 09:54 is before 09:55, so the clock
        // is treated as moved back.
        var effectiveValidityStart = Max(ticket.IssuedAt, receivedAt);
        var effectiveNow = Max(
            effectiveValidityStart,
            lastDocumentAt ?? DateTimeOffset.MinValue);
        var clockMovedBack = now < effectiveNow - ClockRollbackTolerance;

        if (perpetual)
        {
            if (clockMovedBack)
            {
                return new BrilelorLicenseDecision(
                    BrilelorLicenseDecisionKind.ForceOffline,
                    HasTicket: true,
                    SyncDue: true,
                    Perpetual: true,
                    InRefreshWindow: false,
                    Expired: false,
                    "clock moved back");
            }

            // A perpetual ticket goes offline once more time has passed since issue than the sync
            // window allows. With the default 72 h, a ticket issued on day 1 at 00:00 goes offline
            // after day 4 at 00:00.
            if (localElapsed > perpetualSyncWindow)
            {
                return new BrilelorLicenseDecision(
                    BrilelorLicenseDecisionKind.ForceOffline,
                    HasTicket: true,
                    SyncDue: true,
                    Perpetual: true,
                    InRefreshWindow: false,
                    Expired: false,
                    "Brilelor sync overdue");
            }

            return new BrilelorLicenseDecision(
                BrilelorLicenseDecisionKind.Allowed,
                HasTicket: true,
                SyncDue: localElapsed >= refreshInterval,
                Perpetual: true,
                InRefreshWindow: false,
                Expired: false,
                "perpetual");
        }

        // A non-perpetual ticket whose validUntil was JSON null cannot be judged locally.
        if (ticket.ValidUntil is null)
        {
            return new BrilelorLicenseDecision(
                BrilelorLicenseDecisionKind.NeedsCheck,
                HasTicket: true,
                SyncDue: true,
                Perpetual: false,
                InRefreshWindow: false,
                Expired: false,
                "no license end date");
        }

        var validUntil = ticket.ValidUntil.Value;

        // For term tickets a rolled-back clock asks for a check instead of forcing offline as the
        // perpetual branch does.
        if (clockMovedBack)
        {
            return new BrilelorLicenseDecision(
                BrilelorLicenseDecisionKind.NeedsCheck,
                HasTicket: true,
                SyncDue: true,
                Perpetual: false,
                InRefreshWindow: false,
                Expired: false,
                "clock moved back");
        }

        // Expired is true only when the ticket arrived before its end date and that date has since
        // passed. Example: validUntil 10:00 and received 09:00 gives true. A ticket received at
        // 11:00, already past its end, gives false.
        if (mappedNow >= validUntil)
        {
            var receiptAtExpiry = receivedAt + (localOffset > TimeSpan.Zero
                ? localOffset
                : TimeSpan.Zero);
            var expired = receiptAtExpiry < validUntil;

            return new BrilelorLicenseDecision(
                BrilelorLicenseDecisionKind.NeedsCheck,
                HasTicket: true,
                SyncDue: true,
                Perpetual: false,
                InRefreshWindow: true,
                Expired: expired,
                "license period ended");
        }

        // Inside the window before the end date, use stays allowed and a sync is due once
        // refreshInterval has passed since issue. With the default 72 h and an end of day 10 at
        // 00:00, the window opens on day 7 at 00:00.
        if (mappedNow >= validUntil - refreshWindow)
        {
            return new BrilelorLicenseDecision(
                BrilelorLicenseDecisionKind.Allowed,
                HasTicket: true,
                SyncDue: localElapsed >= refreshInterval,
                Perpetual: false,
                InRefreshWindow: true,
                Expired: false,
                "license ends soon");
        }

        return new BrilelorLicenseDecision(
            BrilelorLicenseDecisionKind.Allowed,
            HasTicket: true,
            SyncDue: false,
            Perpetual: false,
            InRefreshWindow: false,
            Expired: false,
            "license period active");
    }

    /// <summary>
    /// Non-finite or non-positive hours fall back to the maximum, not the minimum. Otherwise the
    /// value is clamped into [minimum, maximum]. Example: 0.5 with a 1 h minimum gives 1 h, and 200
    /// with a 7-day maximum gives 168 h.
    /// </summary>
    private static TimeSpan Hours(
        double hours,
        TimeSpan minimum,
        TimeSpan maximum)
    {
        if (!double.IsFinite(hours) || hours <= 0)
        {
            return maximum;
        }

        var value = hours >= maximum.TotalHours
            ? maximum
            : TimeSpan.FromHours(hours);

        return value < minimum ? minimum : value;
    }

    private static DateTimeOffset Max(
        DateTimeOffset left,
        DateTimeOffset right) => left > right ? left : right;
}

/// <summary>
/// Hosted loop that waits 30 seconds after start, then runs RunOnceAsync every ten minutes until
/// the host stops it.
/// </summary>
public sealed class BrilelorLicenseRefreshService : BackgroundService
{
    internal static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan PassInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Minimum gap between background checks for a registrar that has no ticket, measured from the
    /// state's SyncedAt.
    /// </summary>
    internal static readonly TimeSpan NoTicketRecheckInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Only registrars with use inside this window (now minus 35 days) are visited on each pass.
    /// </summary>
    internal static readonly TimeSpan RecentUseWindow = TimeSpan.FromDays(35);
    private LocalDataStore _store;
    private BrilelorLicenseGate _gate;
    private ILogger<BrilelorLicenseRefreshService> _logger;
    private readonly TimeProvider _time;

    public BrilelorLicenseRefreshService(
        LocalDataStore store,
        BrilelorLicenseGate gate,
        ILogger<BrilelorLicenseRefreshService> logger,
        TimeProvider? timeProvider = null)
    {
        _store = store;
        _gate = gate;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_gate.BypassesLicenseChecks)
        {
            return;
        }

        try
        {
            await Task.Delay(StartupDelay, _time, stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A failed pass is logged and the loop continues. Only cancellation from the
                    // stopping token ends it.
                    await RunOnceAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Brilelor license refresh pass failed.");
                }

                await Task.Delay(PassInterval, _time, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Failure-free shutdown.
        }
    }

    /// <summary>
    /// Registrars are handled one at a time: each sync that is started is awaited before the next
    /// registrar is evaluated. Cancellation is checked between registrars and while waiting.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        if (_gate.BypassesLicenseChecks)
        {
            return;
        }

        var now = _time.GetUtcNow();

        foreach (var registrar in _store.ListLicensedRegistrars(now - RecentUseWindow))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var decision = _gate.Evaluate(registrar);
            var state = _store.GetLicenseTicketState(registrar.Id);

            if (!IsDue(decision, state, now))
            {
                continue;
            }

            // The gate may return null, in which case there is nothing to await and the loop moves
            // on.
            var refresh = _gate.TriggerBackgroundSync(registrar);

            if (refresh is not null)
            {
                await refresh.WaitAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Allowed follows the decision's SyncDue flag, and ForceOffline is always due. NeedsCheck is
    /// due only when there is no ticket and at least six hours have passed since the last sync; a
    /// missing SyncedAt counts as infinitely long ago. NeedsCheck with a ticket, Denied and any
    /// other kind are never due here.
    /// </summary>
    internal static bool IsDue(
        BrilelorLicenseDecision decision,
        BrilelorLicenseTicketState state,
        DateTimeOffset now)
    {
        var elapsed = !state.SyncedAt.HasValue
            ? TimeSpan.MaxValue
            : now - state.SyncedAt.Value;
        return decision.Kind switch
        {
            BrilelorLicenseDecisionKind.Allowed => decision.SyncDue,
            BrilelorLicenseDecisionKind.ForceOffline => true,
            BrilelorLicenseDecisionKind.NeedsCheck => !decision.HasTicket &&
                elapsed >= NoTicketRecheckInterval,
            _ => false,
        };
    }
}

public sealed class BrilelorLicenseTicketVerifier
{
    /// <summary>
    /// Required value of the JWS header "typ"; tickets with any other type are rejected before the
    /// key lookup.
    /// </summary>
    public const string TicketType = "brilelor-prro-license+jws";
    public const int TicketVersion = 1;

    /// The built-in production license public keys (PEM SubjectPublicKeyInfo).
    internal static readonly string[] ProductionPublicKeyPems =
    [
        """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAkyk2d5CIBYkSICOuqOzH
        fPYuD+pBl0oa37q6Pkvp3QWY2IZgkPo3URFldHZMTs+Ym1I6lkQTpnMS1KS4amgW
        fcxeq68DGCImGvVBnjYAuxWKFjAuEEShh14d79+hkWzC/PIKo2QFsVrv3W9tUtCn
        jVVUHKlHOoBReYTMLDhMFBVZW/19wsXHwUSIvlk56nMNafRLoBIjb1lPmcIZIoRK
        X30Ah85e4Y+22NYf9lBYzBIGkIt51HAe/4Q2xSossYOZ1iY34hORorSS4HHioFO9
        6T9ra+uypfCdgqOtvWKi6ESGWRkkLS6iVST8IqLO5nZL3K3alEilNjWQHR6CCUpF
        D7PtZhKkCCAWhdZwuGJwDN+9xCKO+UjAEYcRQCwxdxFIgIMaIdAYcIIdYZ2QrkVd
        sLRPdHiBYjgBEXx/NfIeNJrOE7AkKf2ZMIbJB4z2l7e8YClVtPNPyl22Ez++m4Fx
        mnD5dE3VafHhwWn38dHVXTXTrH4M574yMIeSpv/FtvvVAgMBAAE=
        -----END PUBLIC KEY-----
        """,
    ];

    /// <summary>
    /// Trusted keys indexed by id, which is the unpadded base64url SHA-256 of the key's
    /// SubjectPublicKeyInfo bytes. A ticket's "kid" must equal one of these ids. The same key given
    /// twice collapses into one entry.
    /// </summary>
    private readonly Dictionary<string, TrustedKey> _keys = new(StringComparer.Ordinal);

    public BrilelorLicenseTicketVerifier(IEnumerable<string> publicKeyPems)
    {
        foreach (var pem in publicKeyPems.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            // Literal backslash-n sequences are turned into newlines, so a PEM written on a single
            // configuration line still parses. An invalid PEM throws here, so construction fails.
            var key = TrustedKey.FromPem(pem.Replace("\\n", "\n", StringComparison.Ordinal));
            _keys[key.Id] = key;
        }
    }

    public bool HasKeys => _keys.Count > 0;
    public IReadOnlyCollection<string> KeyIds => _keys.Keys;

    /// <summary>
    /// Trusts every key under Brilelor:License:TicketPublicKeysPem together with
    /// Brilelor:Updates:PublicKeyPem. Blank entries are skipped by the constructor.
    /// </summary>
    public static BrilelorLicenseTicketVerifier FromConfiguration(IConfiguration configuration)
    {
        var configuredLicenseKeys = configuration.GetSection("Brilelor:License:TicketPublicKeysPem")
            .Get<string[]>() ?? [];
        var configuredUpdateKey = configuration["Brilelor:Updates:PublicKeyPem"];
        return new BrilelorLicenseTicketVerifier(
            [.. configuredLicenseKeys, configuredUpdateKey!]);
    }

    public static BrilelorLicenseTicketVerifier Production() =>
        new(ProductionPublicKeyPems);

    /// <summary>
    /// Returns null for empty or overlong input, anything other than three non-empty dot-separated
    /// parts, an unknown kid, an alg that differs from the key's algorithm, a bad signature, or an
    /// invalid payload. Decoding, JSON, crypto and argument exceptions also become null; other
    /// exceptions propagate.
    /// </summary>
    public BrilelorLicenseTicket? Verify(string ticket)
    {
        if (string.IsNullOrEmpty(ticket) || ticket.Length > 4096)
        {
            return null;
        }

        var parts = ticket.Split('.');

        if (parts.Length != 3 || parts.Any(part => part.Length == 0))
        {
            return null;
        }

        try
        {
            using var header = JsonDocument.Parse(Base64UrlDecode(parts[0]));
            var root = header.RootElement;

            if (root.ValueKind != JsonValueKind.Object ||
                ReadString(root, "typ") != TicketType)
            {
                return null;
            }

            var kid = ReadString(root, "kid");

            if (kid is null ||
                !_keys.TryGetValue(kid, out var key) ||
                ReadString(root, "alg") != key.Algorithm)
            {
                return null;
            }

            // The signature covers the header and payload segments exactly as received, as ASCII,
            // so nothing is re-encoded before checking.
            var signedData = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");

            if (!key.Verify(signedData, Base64UrlDecode(parts[2])))
            {
                return null;
            }

            // The payload is decoded and parsed only after the signature has been verified.
            using var payload = JsonDocument.Parse(Base64UrlDecode(parts[1]));

            return ReadPayload(ticket, payload.RootElement);
        }
        catch (Exception exception) when (
            exception is FormatException or
            JsonException or
            CryptographicException or
            ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Requires an integer "v" equal to TicketVersion. fiscalNumber, email, licenseType and nonce
    /// must be non-empty strings. status must be a string but may be empty. allowed and unlimited
    /// must be JSON booleans, and issuedAt must be a parsable date.
    /// </summary>
    private static BrilelorLicenseTicket? ReadPayload(string raw, JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("v", out var version) ||
            version.ValueKind != JsonValueKind.Number ||
            !version.TryGetInt32(out var schemaVersion) ||
            schemaVersion != TicketVersion)
        {
            return null;
        }

        var fiscalNumber = ReadString(root, "fiscalNumber");
        var email = ReadString(root, "email");
        var licenseType = ReadString(root, "licenseType");
        var status = ReadString(root, "status");
        var allowed = ReadBool(root, "allowed");
        var unlimited = ReadBool(root, "unlimited");
        var issuedAt = ReadDate(root, "issuedAt");
        var nonce = ReadString(root, "nonce");

        if (fiscalNumber is not { Length: > 0 } ||
            email is not { Length: > 0 } ||
            licenseType is not { Length: > 0 } ||
            status is null ||
            allowed is null ||
            unlimited is null ||
            issuedAt is null ||
            nonce is not { Length: > 0 } ||
            !root.TryGetProperty("validUntil", out var validUntilElement))
        {
            return null;
        }

        DateTimeOffset? validUntil = null;

        if (validUntilElement.ValueKind != JsonValueKind.Null)
        {
            validUntil = ReadDate(root, "validUntil");

            if (validUntil is null)
            {
                return null;
            }
        }

        var policy = BrilelorLicenseTicketPolicy.Default;

        // Each policy field falls back to the default on its own, so a partial policy object keeps
        // the defaults for the fields it omits.
        if (root.TryGetProperty("policy", out var rawPolicy) &&
            rawPolicy.ValueKind == JsonValueKind.Object)
        {
            policy = new BrilelorLicenseTicketPolicy(
                ReadHours(rawPolicy, "refreshWindowHours") ??
                    policy.RefreshWindowHours,
                ReadHours(rawPolicy, "perpetualSyncHours") ??
                    policy.PerpetualSyncHours,
                ReadHours(rawPolicy, "refreshIntervalHours") ??
                    policy.RefreshIntervalHours);
        }

        return new BrilelorLicenseTicket(
            raw,
            fiscalNumber,
            email,
            licenseType,
            status,
            allowed.Value,
            validUntil,
            unlimited.Value,
            issuedAt.Value,
            nonce,
            policy);
    }

    private static string? ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool? ReadBool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// Accepts only JSON strings that DateTimeOffset.TryParse reads with the invariant culture. The
    /// result is converted to a UTC offset so later comparisons share one offset.
    /// </summary>
    private static DateTimeOffset? ReadDate(
        JsonElement element,
        string name)
    {
        var value = ReadString(element, name);

        return value is not null &&
               DateTimeOffset.TryParse(
                   value,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.RoundtripKind,
                   out var result)
            ? result.ToUniversalTime()
            : null;
    }

    private static double? ReadHours(
        JsonElement element,
        string name) =>
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetDouble(out var hours) &&
        double.IsFinite(hours) &&
        hours > 0
            ? hours
            : null;

    /// <summary>
    /// Rejects any character outside ASCII letters, digits, '-' and '_', including '=' padding and
    /// the standard '+' and '/'. It then maps to the standard alphabet and pads to a multiple of
    /// four. Example: a length of 22 gets two '=' and becomes 24. A remainder of 1 gets three and
    /// then fails to decode with a FormatException.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        if (value.Any(character =>
            !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
        {
            throw new FormatException("Invalid base64url.");
        }

        var normalized = value.Replace('-', '+').Replace('_', '/');
        normalized = normalized.PadRight(
            normalized.Length + (4 - normalized.Length % 4) % 4,
            '=');

        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// One trusted public key, bound to exactly one JWS algorithm: PS256 for RSA or ES256 for EC.
    /// </summary>
    private sealed class TrustedKey
    {
        private readonly RSA? _rsa;
        private readonly ECDsa? _ecdsa;
        /// <summary>
        /// Verify is serialised on this lock because one key instance is shared by every Verify
        /// call on the verifier.
        /// </summary>
        private readonly object _sync = new();

        private TrustedKey(string id, string algorithm, RSA? rsa, ECDsa? ecdsa)
        {
            Id = id;
            Algorithm = algorithm;
            _rsa = rsa;
            _ecdsa = ecdsa;
        }

        public string Id { get; }
        public string Algorithm { get; }

        /// <summary>
        /// Throws when the PEM label is not "PUBLIC KEY", when the key is RSA under 2048 bits or EC
        /// of a size other than 256, or when it imports as neither type. Import is tried as RSA
        /// first, and an EC key makes that throw, which triggers the ECDsa attempt.
        /// </summary>
        public static TrustedKey FromPem(string pem)
        {
            var fields = PemEncoding.Find(pem.AsSpan());

            if (!pem[fields.Label].Equals("PUBLIC KEY", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Brilelor license public key must be a PEM SubjectPublicKeyInfo.");
            }

            var bytes = Convert.FromBase64String(pem[fields.Base64Data]);

            var id = Convert.ToBase64String(SHA256.HashData(bytes))
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');

            var rsa = RSA.Create();

            try
            {
                rsa.ImportSubjectPublicKeyInfo(bytes, out _);
            }
            catch (CryptographicException)
            {
                rsa.Dispose();
                var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(bytes, out _);

                if (ecdsa.KeySize != 256)
                {
                    throw new InvalidOperationException("Brilelor license EC public key must use P-256.");
                }

                return new TrustedKey(id, "ES256", null, ecdsa);
            }

            if (rsa.KeySize < 2048)
            {
                throw new InvalidOperationException("Brilelor license RSA public key must be at least 2048 bits.");
            }

            return new TrustedKey(id, "PS256", rsa, null);
        }

        public bool Verify(byte[] data, byte[] signature)
        {
            lock (_sync)
            {
                // RSA keys check RSASSA-PSS over SHA-256. EC keys expect the fixed-width r||s
                // signature form that JWS uses rather than DER.
                return _rsa is not null
                    ? _rsa.VerifyData(
                        data,
                        signature,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pss)
                    : _ecdsa!.VerifyData(
                        data,
                        signature,
                        HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
        }
    }
}
