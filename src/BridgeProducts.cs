/*
 * Decides whether each local bridge product can be used by reading a JSON marker file, and limits
 * which management routes may be passed on to it. ResolveAvailability finds the installed marker
 * through GetInstalledMarkerPath and reads it with TryReadMarker. TryReadMarker checks the content
 * with TryValidate, which in turn checks the URL with TryGetManagementUri. If no installed marker
 * exists, a preview marker is tried, but only in the Development environment.
 * IsAllowedManagementRoute is a separate allowlist check on method and relative path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Holds the per-product settings: marker file names, the component id a marker must carry,
/// user-facing error texts and codes, and the fallback management URL.
/// </summary>
public sealed record BridgeProductDescriptor(
    string Name,
    string Component,
    string InstalledMarkerFile,
    string PreviewMarkerFile,
    string ManagementClientName,
    string KeyDirectory,
    string NotInstalledError,
    string NotInstalledCode,
    string UnavailableError,
    string UnavailableCode,
    string RouteNotAllowedError,
    string RouteNotAllowedCode,
    string DefaultManagementBaseUrl)
{
    public static BridgeProductDescriptor Maria { get; } = new(
        "MariaBridge",
        "brilelor-maria-bridge",
        "maria-installed.json",
        "maria-preview.json",
        "MariaBridge",
        "MariaBridge",
        "Міст МАРІЯ не встановлено.",
        "MARIA_BRIDGE_NOT_INSTALLED",
        "Не вдалося зв’язатися із сервісом МАРІЯ. Перевірте, що служба запущена.",
        "MARIA_BRIDGE_UNAVAILABLE",
        "MariaBridge management route is not allowed.",
        "MARIA_BRIDGE_ROUTE_NOT_ALLOWED",
        "http://127.0.0.1:11010");

    public static BridgeProductDescriptor Mg { get; } = new(
        "MG",
        "brilelor-mg-bridge",
        "mg-installed.json",
        "mg-preview.json",
        "MgBridge",
        "MgBridge",
        "Міст MG не встановлено.",
        "MG_BRIDGE_NOT_INSTALLED",
        "Не вдалося зв’язатися із сервісом MG. Перевірте, що служба запущена.",
        "MG_BRIDGE_UNAVAILABLE",
        "MG management route is not allowed.",
        "MG_BRIDGE_ROUTE_NOT_ALLOWED",
        "http://127.0.0.1:11020");
}

public sealed record BridgeIntegrationAvailability(bool IsAvailable, bool PreviewOnly, string? ManagementBaseUrl)
{
    /// <summary>
    /// One shared instance for every failure: both flags are false and the URL is null.
    /// </summary>
    public static BridgeIntegrationAvailability Unavailable { get; } = new(false, false, null);
}

public sealed record BridgeManagementProxyResult(int StatusCode, string Body);

public static class BridgeMarkerValidator
{
    /// <summary>
    /// A marker is accepted only if it is a JSON object whose component equals product.Component,
    /// whose formatVersion is exactly 1, whose previewOnly is a JSON boolean, and whose
    /// managementBaseUrl passes TryGetManagementUri.
    /// </summary>
    public static bool TryValidate(
        string json,
        BridgeProductDescriptor product,
        bool allowPreview,
        out Uri managementBaseUri,
        out bool previewOnly)
    {
        // Out parameters must be set on every path, so the product default is assigned before
        // anything can fail.
        managementBaseUri = new Uri(product.DefaultManagementBaseUrl + "/");
        previewOnly = false;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("component", out var component)
                || component.GetString() != product.Component
                || !root.TryGetProperty("formatVersion", out var formatVersion)
                || formatVersion.GetInt32() != 1
                || !root.TryGetProperty("previewOnly", out var preview)
                || preview.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                || !root.TryGetProperty("managementBaseUrl", out var baseUrl)
                || !TryGetManagementUri(baseUrl.GetString(), out var uri))
            {
                return false;
            }

            previewOnly = preview.GetBoolean();
            // A preview marker is refused when previews are not allowed, but previewOnly is still
            // reported as true.
            if (previewOnly && !allowPreview)
            {
                return false;
            }

            managementBaseUri = uri;
            return true;
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidOperationException
            or FormatException
            or KeyNotFoundException)
        {
            return false;
        }
    }

    public static BridgeIntegrationAvailability ResolveAvailability(
        string contentRootPath,
        IHostEnvironment environment,
        BridgeProductDescriptor product,
        string? programFilesDirectory = null)
    {
        var integrationsDirectory = Path.Combine(contentRootPath, "wwwroot", "integrations");
        var installedPath = GetInstalledMarkerPath(contentRootPath, environment, product, programFilesDirectory);
        // If the installed marker exists but is invalid, the result is Unavailable with no
        // fallback to the preview marker.
        if (File.Exists(installedPath))
        {
            if (!TryReadMarker(installedPath, product, allowPreview: false, expectedPreview: false, out var installedUri))
            {
                return BridgeIntegrationAvailability.Unavailable;
            }

            return new BridgeIntegrationAvailability(true, false, installedUri.ToString().TrimEnd('/'));
        }

        if (!environment.IsDevelopment())
        {
            return BridgeIntegrationAvailability.Unavailable;
        }

        // The preview marker is looked up only under the content root, never under Program Files.
        var previewPath = Path.Combine(integrationsDirectory, product.PreviewMarkerFile);
        if (!TryReadMarker(previewPath, product, allowPreview: true, expectedPreview: true, out var previewUri))
        {
            return BridgeIntegrationAvailability.Unavailable;
        }

        return new BridgeIntegrationAvailability(true, true, previewUri.ToString().TrimEnd('/'));
    }

    /// <summary>
    /// The local marker is used when it exists or outside Development. In Development, it falls
    /// back to Program Files\Brilelor\wwwroot\integrations, and returns the local path when neither
    /// file exists.
    /// </summary>
    public static string GetInstalledMarkerPath(
        string contentRootPath,
        IHostEnvironment environment,
        BridgeProductDescriptor product,
        string? programFilesDirectory = null)
    {
        var localPath = Path.Combine(contentRootPath, "wwwroot", "integrations", product.InstalledMarkerFile);
        if (File.Exists(localPath) || !environment.IsDevelopment())
        {
            return localPath;
        }

        var programFiles = programFilesDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (string.IsNullOrWhiteSpace(programFiles))
        {
            return localPath;
        }

        var installedPath = Path.Combine(programFiles, "Brilelor", "wwwroot", "integrations", product.InstalledMarkerFile);
        return File.Exists(installedPath) ? installedPath : localPath;
    }

    /// <summary>
    /// Paths are relative with no leading slash and are compared case-sensitively, so
    /// "/management/status" and "Management/status" are both rejected.
    /// </summary>
    public static bool IsAllowedManagementRoute(HttpMethod method, string path)
    {
        if (method == HttpMethod.Get && path is "management/settings"
            or "management/printers"
            or "management/serial-ports"
            or "management/status"
            or "management/diagnostics"
            or "management/print-queue")
        {
            return true;
        }

        // For example, "management/operations/<guid>" gives three segments, and the third segment
        // must parse as a Guid.
        var segments = path.Split('/');
        if (method == HttpMethod.Get
            && segments.Length == 3
            && segments[0] == "management"
            && segments[1] == "operations"
            && Guid.TryParse(segments[2], out _))
        {
            return true;
        }

        if (method == HttpMethod.Put && path == "management/settings")
        {
            return true;
        }

        if (method == HttpMethod.Put && path == "management/serial-port")
        {
            return true;
        }

        if (method == HttpMethod.Post && path == "management/test-print")
        {
            return true;
        }

        // "management/print-queue/job-1/retry" needs a safe token in the third segment.
        // "management/operations/<guid>/resolve" needs a Guid there instead.
        if (method == HttpMethod.Post
            && segments.Length == 4
            && segments[0] == "management"
            && segments[1] is ("print-queue" or "operations"))
        {
            return segments[1] == "print-queue"
                ? segments[3] == "retry" && IsRouteToken(segments[2])
                : segments[3] == "resolve" && Guid.TryParse(segments[2], out _);
        }

        return false;
    }

    /// <summary>
    /// Returns false when the file is missing, cannot be read, fails validation, or has a
    /// previewOnly value other than expectedPreview. The last check stops a non-preview marker from
    /// being used from the preview file.
    /// </summary>
    private static bool TryReadMarker(
        string path,
        BridgeProductDescriptor product,
        bool allowPreview,
        bool expectedPreview,
        out Uri managementBaseUri)
    {
        managementBaseUri = new Uri(product.DefaultManagementBaseUrl + "/");
        try
        {
            if (!File.Exists(path)
                || !TryValidate(File.ReadAllText(path), product, allowPreview, out var uri, out var previewOnly)
                || previewOnly != expectedPreview)
            {
                return false;
            }

            managementBaseUri = uri;
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static bool TryGetManagementUri(string? text, out Uri uri)
    {
        uri = new Uri("http://127.0.0.1/");
        if (!Uri.TryCreate(text, UriKind.Absolute, out var candidate)
            || candidate.Scheme != Uri.UriSchemeHttp
            || candidate.Host is not ("127.0.0.1" or "localhost")
            || candidate.Port is < 1024 or > 65535
            || candidate.AbsolutePath != "/"
            || candidate.UserInfo.Length > 0
            || candidate.Query.Length > 0
            || candidate.Fragment.Length > 0)
        {
            return false;
        }

        uri = candidate;
        return true;
    }

    /// <summary>
    /// A token has 1 to 128 characters, each an ASCII letter or digit, '-', '.' or '_'. The names
    /// "." and ".." are excluded.
    /// </summary>
    private static bool IsRouteToken(string value)
    {
        if (value is "." or "..")
        {
            return false;
        }

        return value.Length is > 0 and <= 128
            && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    }
}
