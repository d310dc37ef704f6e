/*
 * Decides whether a request's Origin header names a plain-http loopback origin that matches both
 * the expected port and the request's own Host.
 */
using Microsoft.AspNetCore.Http;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
///     Restricts browser-originated requests to the local BrileLor origin.
/// </summary>
public static class LocalRequestOriginValidator
{
    public static bool IsAllowed(HttpRequest request, int port)
    {
        // A missing Origin header yields an empty string, which Uri.TryCreate rejects, so such
        // requests are refused.
        var origin = request.Headers.Origin.ToString();
        return Uri.TryCreate(origin, UriKind.Absolute, out var originUri) &&
               string.Equals(originUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
               originUri.AbsolutePath == "/" &&
               string.IsNullOrEmpty(originUri.Query) &&
               string.IsNullOrEmpty(originUri.Fragment) &&
               string.IsNullOrEmpty(originUri.UserInfo) &&
               originUri.Port == port &&
               request.Host.Port == port &&
               string.Equals(originUri.Host, request.Host.Host, StringComparison.OrdinalIgnoreCase) &&
               IsLoopbackHost(originUri.Host);
    }

    /// <summary>
    /// Only these two literal spellings count as loopback.
    /// </summary>
    private static bool IsLoopbackHost(string host) =>
        string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase);
}
