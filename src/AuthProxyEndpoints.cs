namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Local account sign-in through the sign-in service (client "PublicAuth").
/// </summary>
internal static class AuthProxyEndpoints
{
    public static async Task<IResult> LoginAsync(AuthLoginRequest request, IHttpClientFactory clients, HttpContext context, LocalAccountSessionManager sessions)
    {
        context.Response.Headers["Cache-Control"] = "no-store";
        if (!LocalRequestOriginValidator.IsAllowed(context.Request, LocalApi.Port))
            return Results.Problem(statusCode: StatusCodes.Status403Forbidden, title: "Вхід дозволено лише з локальної сторінки Brilelor.");
        if (!Program.IsValidEmail(request.Email) || string.IsNullOrEmpty(request.Password))
            return Results.BadRequest(new { error = "Вкажіть коректну електронну пошту та пароль.", code = "VALIDATION_ERROR" });
        return await Program.LoginAsync(clients.CreateClient("PublicAuth"), request, context, sessions);
    }
}
