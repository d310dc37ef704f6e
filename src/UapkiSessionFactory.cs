/*
 * Hands out native sessions that have already been initialized, pooled by online or offline mode
 * and by time-stamping configuration. Rent builds a key from the resolved TSP settings and lets
 * the pool call Create only when no session is available for that key. Create allows one INIT at a
 * time across every factory instance, retries it with a growing pause, and wraps a final failure
 * in UapkiUnavailableException. CreateInitialized prepares the cache directories, opens a session,
 * sends INIT and disposes the session unless INIT succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Brilelor.Windows.Infrastructure;

public sealed class UapkiSessionFactory : IDisposable
{
    internal static readonly TimeSpan IdleSessionLifetime = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan MaxSessionLifetime = TimeSpan.FromHours(1);
    internal const int MaxIdleSessionsPerConfiguration = 4;
    private const int InitializationAttempts = 3;
    /// <summary>
    /// Static, so the gate is shared by all factory instances in the process.
    /// </summary>
    private static readonly SemaphoreSlim InitializationGate = new(1, 1);
    private readonly TaxServerOptions _options;
    private readonly IssuerTrustBundle _trustBundle;
    private readonly ILogger<UapkiSessionFactory> _logger;
    private readonly UapkiSessionPool<UapkiNativeSession> _pool;

    public UapkiSessionFactory(
        TaxServerOptions options,
        IssuerTrustBundle trustBundle,
        ILogger<UapkiSessionFactory> logger)
    {
        _options = options;
        _trustBundle = trustBundle;
        _logger = logger;
        _pool = new UapkiSessionPool<UapkiNativeSession>(
            MaxIdleSessionsPerConfiguration,
            IdleSessionLifetime,
            MaxSessionLifetime);
    }

    public UapkiSessionPool<UapkiNativeSession>.Lease Rent(
        bool offline,
        IReadOnlyList<string>? tspUrls = null,
        bool forceTspUrls = false)
    {
        // The key comes from the resolved settings, so a null list and an empty list both fall
        // back to the configured URLs and share a key.
        var key = PoolKey(offline, tspUrls, forceTspUrls);
        return _pool.Rent(key, () => Create(offline, tspUrls, forceTspUrls));
    }

    internal string PoolKey(bool offline, IReadOnlyList<string>? tspUrls, bool forceTspUrls)
    {
        var (urls, forced) = ResolveTsp(tspUrls, forceTspUrls);
        // For example, online mode with no call URLs and configured URLs ["a","b"] gives
        // "online|forced|a b"; with no URLs at all it gives "online|default|".
        return $"{(offline ? "offline" : "online")}|{(forced ? "forced" : "default")}|{string.Join(' ', urls)}";
    }

    /// <summary>
    /// Creates a new native session. INIT is attempted up to three times
    /// (caller is responsible for disposing the session).
    /// </summary>
    public UapkiNativeSession Create(bool offline, IReadOnlyList<string>? tspUrls = null, bool forceTspUrls = false)
    {
        // Taken before waiting on the gate, so the gap to initStarted is the time spent waiting
        // for another INIT.
        var requestStarted = Stopwatch.GetTimestamp();
        // Serialize only the INIT section.
        InitializationGate.Wait();
        var initStarted = Stopwatch.GetTimestamp();
        try
        {
            // The loop exits only by return or throw. A UapkiException on attempts 1 and 2 is
            // retried; the third is wrapped. Any other exception, such as a load failure,
            // propagates at once without a retry.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var session = CreateInitialized(offline, tspUrls, forceTspUrls);
                    _logger.LogInformation(
                        "UAPKI session initialized in {InitMs} ms (waited {WaitMs} ms for another INIT). Offline={Offline}",
                        (long)Stopwatch.GetElapsedTime(initStarted).TotalMilliseconds,
                        (long)Stopwatch.GetElapsedTime(requestStarted, initStarted).TotalMilliseconds,
                        offline);
                    return session;
                }
                catch (UapkiException exception) when (attempt < InitializationAttempts)
                {
                    _logger.LogWarning("UAPKI INIT failed (error {ErrorCode}), attempt {Attempt}/{Attempts}; retrying.", exception.ErrorCode, attempt, InitializationAttempts);
                    // Pauses 150 ms and then 300 ms while still holding the gate, so other callers
                    // also wait through the retries.
                    Thread.Sleep(150 * attempt);
                }
                catch (UapkiException exception)
                {
                    _logger.LogError("UAPKI INIT failed (error {ErrorCode}) after {Attempts} attempts.", exception.ErrorCode, InitializationAttempts);
                    throw new UapkiUnavailableException($"UAPKI could not initialize a certificate session (error {exception.ErrorCode}).", exception);
                }
            }

        }
        finally
        {
            // Releasing in finally frees the gate on success, on final failure and on any
            // unexpected exception.
            InitializationGate.Release();
        }
    }

    private UapkiNativeSession CreateInitialized(bool offline, IReadOnlyList<string>? tspUrls, bool forceTspUrls)
    {
        // The same directory is used to load the DLL and as the cmProviders directory.
        var libraryDirectory = string.IsNullOrWhiteSpace(_options.LibraryDirectory)
            ? AppContext.BaseDirectory
            : Path.GetFullPath(_options.LibraryDirectory);
        var certificateCache = Path.Combine(_options.CacheDirectory, "certs");
        Directory.CreateDirectory(certificateCache);
        Directory.CreateDirectory(Path.Combine(_options.CacheDirectory, "crls"));

        var session = new UapkiNativeSession(libraryDirectory);
        // Ownership passes to the caller only once INIT succeeds; otherwise the finally block
        // disposes the session.
        var transferred = false;
        try
        {
            var certificateCacheParameters = new JsonObject
            {
                ["path"] = certificateCache,
                ["trustedCerts"] = new JsonArray(_trustBundle.TrustedCertificates.Select(certificate => JsonValue.Create(certificate)!).ToArray())
            };
            var parameters = new JsonObject
            {
                ["cmProviders"] = new JsonObject
                {
                    ["dir"] = libraryDirectory,
                    ["allowedProviders"] = new JsonArray(new JsonObject { ["lib"] = "cm-pkcs12" })
                },
                ["certCache"] = certificateCacheParameters,
                ["crlCache"] = new JsonObject { ["path"] = Path.Combine(_options.CacheDirectory, "crls") },
                ["offline"] = offline
            };
            var (resolvedTspUrls, resolvedForced) = ResolveTsp(tspUrls, forceTspUrls);
            // The tsp section is omitted entirely when neither the call nor the options supply
            // URLs.
            if (resolvedTspUrls.Count > 0)
            {
                parameters["tsp"] = new JsonObject
                {
                    ["url"] = new JsonArray(resolvedTspUrls.Select(url => JsonValue.Create(url)!).ToArray()),
                    ["forced"] = resolvedForced
                };
            }
            // A nonzero errorCode makes Process throw UapkiException, which the retry loop in
            // Create handles.
            session.Process(new JsonObject { ["method"] = "INIT", ["parameters"] = parameters });
            transferred = true;
            return session;
        }
        finally
        {
            if (!transferred)
            {
                session.Dispose();
            }
        }
    }

    /// <summary>
    /// A non-empty call list wins and keeps the caller's force flag. Otherwise the configured URLs
    /// are used with forced set to true; if there are none, the result is an empty list and false.
    /// </summary>
    private (IReadOnlyList<string> Urls, bool Forced) ResolveTsp(IReadOnlyList<string>? tspUrls, bool forceTspUrls)
    {
        if (tspUrls is not null && tspUrls.Count > 0)
        {
            return (tspUrls, forceTspUrls);
        }
        return _options.TspUrls.Count > 0 ? (_options.TspUrls, true) : ([], false);
    }

    public void Dispose() => _pool.Dispose();
}
