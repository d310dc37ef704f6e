/*
 * Reports build details read from this assembly's AssemblyMetadataAttribute entries, falling back
 * to fixed defaults when a key is missing, and reuses the version in message suffixes and a
 * response header.
 */
using System.Reflection;

namespace Brilelor.Windows.Infrastructure;

public static class BrilelorBuildInfo
{
    public static string Version => GetMetadata("BrilelorApplicationVersion", "0.1.11");

    public static string UpdateChannel => GetMetadata("BrilelorUpdateChannel", "local");

    public static string WithVersion(string message) => message + " (версія ПРРО: " + Version + ")";

    public static bool IsDebugBuild => false;

    /// <summary>
    /// Because IsDebugBuild is fixed at false, this always returns "Production".
    /// </summary>
    public static string? ForcedEnvironmentName => IsDebugBuild ? null : "Production";

    public static void AddVersionHeader(HttpContext context)
        => context.Response.Headers["X-Brilelor-Version"] = Version;

    private static string GetMetadata(string key, string fallback)
        => typeof(BrilelorBuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value ?? fallback;
}
