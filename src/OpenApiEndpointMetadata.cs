/*
 * Holds OpenAPI endpoint metadata and picks out three legacy auth operations that are treated as
 * open.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record OpenApiEndpointMetadata(
    bool RequiresBearerToken = false)
{
    public static bool IsOpenLegacyOperation(LegacyApiOperation operation)
    {
        // Both method and path must match, ignoring case. The refresh path is compared literally
        // with its braces, so it matches the route template and not a concrete URL.
        return
            (operation.Method.Equals("POST", StringComparison.OrdinalIgnoreCase)
                && operation.Path.Equals("/api/Auth/Login", StringComparison.OrdinalIgnoreCase))
            || (operation.Method.Equals("GET", StringComparison.OrdinalIgnoreCase)
                && operation.Path.Equals("/api/Auth/Refresh/{refreshToken}", StringComparison.OrdinalIgnoreCase))
            || (operation.Method.Equals("POST", StringComparison.OrdinalIgnoreCase)
                && operation.Path.Equals("/api/Auth/Logout", StringComparison.OrdinalIgnoreCase));
    }
}
