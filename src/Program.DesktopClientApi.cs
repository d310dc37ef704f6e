/*
 * Wires the desktop client's HTTP surface onto the web app: a redirect, a middleware that answers
 * the swagger document request itself, static file serving that disables caching for entry pages,
 * read-only info and state endpoints, the account and company endpoints, and certificate removal.
 * Program info and client state both ask the update checker and still return 200 when that lookup
 * throws, with fallback fields in place of update data. Certificate removal first checks the
 * request's local origin, then the data store, and only then the encrypted file. MaskEmail is used
 * only by the client state endpoint.
 */
using System.Runtime.InteropServices;
using Serilog;
using Brilelor.Windows.Infrastructure;

public partial class Program {
    /// <summary>
    /// The swagger.json merge, the static files with their cache policy, program info, client state,
    /// key import, certificate replacement and certificate removal.
    /// </summary>
    static void MapDesktopClientApi(WebApplication app, IEndpointRouteBuilder endpoints, int port, string openApiFile, Func<string> localOwnerIdentityId, LocalAccountExecutionContext localAccountExecutionContext) {
        app.MapGet("/cabinet", () => Results.LocalRedirect("/operator.html")).ExcludeFromDescription();
        // Only a GET to the exact swagger path, in any letter case, is answered here. The
        // generated document is merged with the static v1_API.json, which is read on every
        // request, so a missing file fails this request.
        app.Use(async (HttpContext context, Func<Task> next) => {
            // The middleware is registered before the static file middleware, and on a match it
            // never calls next, so nothing later in the pipeline sees this request.
            if (!HttpMethods.IsGet(context.Request.Method) || !context.Request.Path.Equals("/swagger/v1/swagger.json", StringComparison.OrdinalIgnoreCase)) {
                await next();
                return;
            }
            var swagger = context.RequestServices.GetRequiredService<Swashbuckle.AspNetCore.Swagger.ISwaggerProvider>();
            var document = swagger.GetSwagger("v1");
            using var output = new StringWriter();
            document.SerializeAsV3(new Microsoft.OpenApi.OpenApiJsonWriter(output));
            // Flushing before ToString makes sure everything the OpenAPI writer produced is in the
            // buffer that gets merged.
            output.Flush();
            var legacyJson = await File.ReadAllTextAsync(openApiFile, context.RequestAborted);
            var merged = LegacyApiOpenApiMerger.Merge(output.ToString(), legacyJson);
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(merged, context.RequestAborted);
        });
        // UseDefaultFiles must come before UseStaticFiles so that a directory request is rewritten
        // to its default document before static files tries to serve it.
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions {OnPrepareResponse = c => {
            if (string.Equals(c.Context.Request.Path.Value, "/", StringComparison.Ordinal) || c.File.Name is "index.html" or "operator.html" or "cabinet.html" or "admin.html" or "work-standalone.html") {
                c.Context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
                c.Context.Response.Headers.Pragma = "no-cache";
                c.Context.Response.Headers.Expires = "0";
            }
        }});
        endpoints.MapGet("/api/program-info", async (UpdateChecker updateClient, ILoggerFactory loggerFactory, CancellationToken cancellationToken) => {
            const string repositoryUrl = "https://code.example/brilelor";
            var version = BrilelorBuildInfo.Version;
            try {
                // The catch below also covers a cancelled request, because
                // OperationCanceledException derives from Exception.
                var latest = await updateClient.CheckAsync(cancellationToken);
                return Results.Ok(new {
                    name = "Brilelor", version, repositoryUrl,
                    latestVersion = latest.AvailableVersion, updateStatus = latest.Status, updateMessage = latest.Message
                });
            } catch (Exception exception) {
                loggerFactory.CreateLogger("Brilelor.ProgramInfo").LogWarning(exception, "Latest release lookup failed.");
                // The fallback drops the latest-version fields and adds updateError, so clients
                // have to handle both response shapes.
                return Results.Ok(new {
                    name = "Brilelor", version, repositoryUrl,
                    updateError = "Не вдалося перевірити оновлення."
                });
            }
        });
        endpoints.MapGet("/api/client/state", async (UpdateChecker updateClient, CancellationToken cancellationToken) => {
            // The activation link names the signed-in account, masked.
            var expectedEmail = localAccountExecutionContext.Current?.Email;
            var activationLink = string.IsNullOrEmpty(expectedEmail) ? null : new { expectedEmail = MaskEmail(expectedEmail) };
            try {
                var latest = await updateClient.CheckAsync(cancellationToken);
                return Results.Ok(new { product = new { name = "Brilelor", version = BrilelorBuildInfo.Version }, update = new { status = latest.Status, latestVersion = latest.AvailableVersion }, activation = activationLink });
            } catch (Exception exception) {
                app.Logger.LogWarning(exception, "Latest release lookup failed.");
                // Unlike the success path, this response carries no latestVersion, and its status
                // is fixed to updateCheckFailed.
                return Results.Ok(new { product = new { name = "Brilelor", version = BrilelorBuildInfo.Version }, update = new { status = "updateCheckFailed" }, activation = activationLink });
            }
        });
        endpoints.MapGet("/api/me", AccountSession);
        endpoints.MapPost("/api/companies/import/uapki", CompanyLocalEndpoints.AddCompanyFromKeyAsync);
        endpoints.MapPost("/api/companies/{companyId}/certificate/replacement", CompanyLocalEndpoints.ReplaceCertificateAsync);
            endpoints.MapDelete("/api/companies/{companyId}/certificates/{certificateId}", (string companyId, string certificateId, HttpContext context, LocalDataStore store, EncryptedCertificateStore certificateStore, ILoggerFactory loggerFactory) => {
                // The origin check runs before the store is touched, so a refused request changes
                // nothing.
                if (!LocalRequestOriginValidator.IsAllowed(context.Request, port))
                    return Results.Problem(statusCode: StatusCodes.Status403Forbidden, title: "Видалення КЕП дозволено лише з локальної сторінки Brilelor.");
                var result = store.DeleteCompanyCertificate(localOwnerIdentityId(), companyId, certificateId);
                switch (result.Status) {
                    case CertificateDeletionStatus.NotFound:
                        return Results.NotFound();
                    case CertificateDeletionStatus.InUse:
                        return Results.Conflict(new {code = "CERTIFICATE_IN_USE", message = "Сертифікат закріплений за користувачем. Спершу призначте користувачам інший сертифікат."});
                    case CertificateDeletionStatus.LastCertificate:
                        return Results.Conflict(new {code = "LAST_CERTIFICATE", message = "Не можна видалити єдиний сертифікат компанії."});
                }
                // Any status not handled above reaches this point. The file is removed only after
                // the store has dropped the record, and a failed file delete is only logged, so
                // the caller still gets 204.
                if (result.FileName is not null) {
                    try {certificateStore.Delete(result.FileName);} catch (Exception exception) {loggerFactory.CreateLogger("Brilelor.CertificateDeletion").LogError(exception, "Could not delete certificate file {FileName} for company {CompanyId}.", result.FileName, companyId);}
                }
                return Results.NoContent();
            });
    }

    private static string MaskEmail(string email) {
        var at = email.IndexOf('@', StringComparison.Ordinal);
        if (at <= 1) return email;
        return email[..Math.Min(2, at)] + "***" + email[at..];
    }
}
/// <summary>
/// Either bound can be null.
/// </summary>
public sealed record HistoryPeriodRequest(DateTimeOffset? From, DateTimeOffset? To);
