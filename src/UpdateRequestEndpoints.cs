/*
 * Handles locally started update checks for the app itself and for the bridge programs. Each
 * handler marks the response no-store and rejects, with a 403 JSON error, any request whose origin
 * fails LocalRequestOriginValidator, before any check runs. Otherwise CheckAsync returns the
 * update service result as 200, and both CheckBridgeAsync overloads forward a POST through their
 * proxy and relay its body and status code.
 */
namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Update checks started from the local page. They change state, so the request must come from
/// the local Brilelor origin.
/// </summary>
public static class UpdateRequestEndpoints
{
    public static async Task<IResult> CheckAsync(
        HttpContext context,
        AutomaticUpdateService updateService,
        CancellationToken cancellationToken)
    {
        // This is set before the origin check, so the 403 answer is not cached either.
        context.Response.Headers.CacheControl = "no-store";
        if (!IsLocalOrigin(context))
        {
            return InvalidOrigin();
        }

        return Results.Ok(await updateService.CheckNowAsync(cancellationToken));
    }

    public static async Task<IResult> CheckBridgeAsync(
        HttpContext context,
        MariaBridgeUpdateProxy proxy,
        CancellationToken cancellationToken)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (!IsLocalOrigin(context))
        {
            return InvalidOrigin();
        }

        var result = await proxy.SendAsync(HttpMethod.Post, cancellationToken);
        // A missing body becomes an empty JSON object, while the bridge's own status code is
        // passed on unchanged.
        return Results.Content(result.Body ?? "{}", "application/json", statusCode: result.StatusCode);
    }

    public static async Task<IResult> CheckBridgeAsync(
        HttpContext context,
        BridgeManagementProxy proxy,
        BridgeProductDescriptor product,
        CancellationToken cancellationToken)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (!IsLocalOrigin(context))
        {
            return InvalidOrigin();
        }

        var result = await proxy.SendUpdateAsync(product, HttpMethod.Post, cancellationToken);
        return Results.Content(result.Body ?? "{}", "application/json", statusCode: result.StatusCode);
    }

    // The port is the one the program listens on (BRILELOR_PORT, default 11000).
    private static bool IsLocalOrigin(HttpContext context)
    {
        // The port is read again on every request; a missing setting falls back to 11000.
        var port = context.RequestServices.GetRequiredService<IConfiguration>().GetValue<int?>("BRILELOR_PORT") ?? 11000;
        return LocalRequestOriginValidator.IsAllowed(context.Request, port);
    }

    private static IResult InvalidOrigin() => Results.Json(
        new { error = "Перевірка оновлень дозволена лише з локальної сторінки Brilelor.", code = "INVALID_REQUEST_ORIGIN" },
        statusCode: StatusCodes.Status403Forbidden);
}
