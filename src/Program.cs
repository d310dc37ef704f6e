/*
 * Entry point for a local web host that listens only on loopback. Certain first arguments instead
 * run a one-shot command (stage an auto-update, install bridges, or a maintenance mode), set the
 * exit code and return without starting the host. Otherwise it registers stores, HTTP clients,
 * certificate and fiscal services and background services, and builds the app. It then adds
 * middleware in this order: CORS, request logging, cookie-session binding, cache headers and an
 * HTML page redirect. Endpoints follow: cabinet, company, bridge-proxy and legacy endpoints, which
 * mostly validate input and hand off to static helpers. The local data store and the local-account
 * execution context are created before the build, so DI, the session middleware, the owner lookup
 * and LocalApi all share one instance of each.
 */
using System.Diagnostics;

using Brilelor.Windows.Infrastructure;

using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.OpenApi;
using Serilog;
using Swashbuckle.AspNetCore.SwaggerGen;

// When hosted as a Windows service, the process does not start in the install folder. Switching to
// the executable's folder makes relative paths, such as the library directory resolved below,
// point there.
if (WindowsServiceHelpers.IsWindowsService())
    Directory.SetCurrentDirectory(AppContext.BaseDirectory);
// Started before any branching, so the uptime later passed to MapWindowsLocalApi counts from
// process start and includes host construction.
var backendProcessStopwatch = Stopwatch.StartNew();

// Matches only when this flag is the sole argument. With any extra argument it falls through,
// matches none of the maintenance flags and starts the normal host.
if (args.Length == 1 && string.Equals(args[0], "--stage-auto-update", StringComparison.Ordinal))
{
    Environment.ExitCode = await AutoUpdateStager.RunAsync();
    return;
}

// The flag must come first; every argument after it is forwarded to the installer unchanged.
if (args.Length > 0 && string.Equals(args[0], "--install-bridges", StringComparison.Ordinal))
{
    Environment.ExitCode = await BridgeInstaller.RunAsync(args.Skip(1).ToArray());
    return;
}

// The environment name comes from build info rather than from environment variables, so
// Development-only branches below follow the build.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    EnvironmentName = BrilelorBuildInfo.ForcedEnvironmentName,
});

// The loopback port comes from configuration and defaults to 11000. The same value is used by
// Kestrel, LocalApi and the mapped endpoint helpers.
var port = builder.Configuration.GetValue<int?>("BRILELOR_PORT") ?? 11000;
var dataPaths = BrilelorDataPaths.Create(builder.Configuration, builder.Environment);
// Only the first argument picks a maintenance mode. Any other value yields null, and the app
// starts as a normal host with the arguments passed through.
ApplicationRunMode? maintenanceMode = args.Length == 0 ? null : args[0] switch
{
    "--import-local-data" => ApplicationRunMode.ImportLocalData,
    "--migrate-certificates" => ApplicationRunMode.CertificateMigration,
    "--change-passphrase" => ApplicationRunMode.PassphraseChange,
    "--certificate-diagnostics" => ApplicationRunMode.CertificateDiagnostics,
    _ => null,
};
if (maintenanceMode is { } mode)
{
    var uapkiDirectory = builder.Configuration["Uapki:LibraryDirectory"];
    try
    {
        // A null result from the maintenance run is treated as failure and mapped to exit code 1.
        Environment.ExitCode = RunMaintenanceMode(args, mode, Path.Combine(
            string.IsNullOrWhiteSpace(uapkiDirectory) ? AppContext.BaseDirectory : Path.GetFullPath(uapkiDirectory), "uapki.dll"), dataPaths) ?? 1;
    }
    catch (Exception exception)
    {
        // Only the message is written to stderr. Any exception from the maintenance run also ends
        // with exit code 1.
        Console.Error.WriteLine(exception.Message);
        Environment.ExitCode = 1;
    }
    return;
}
// Built before the container so the same instance can be registered as a singleton and passed to
// LocalApi.Configure. Its schema is initialized only after the app is built.
var localDataStore = new LocalDataStore(dataPaths.DatabaseFile);

// The multipart limit and the in-memory buffer threshold are both 8 MiB. A form within the limit
// therefore stays buffered in memory, and larger forms are rejected.
builder.Services.Configure<FormOptions>(options =>
{
    options.MultipartBodyLengthLimit = 8L * 1024 * 1024;
    options.MemoryBufferThreshold = 8 * 1024 * 1024;
});

builder.Services.AddEndpointsApiExplorer();
// The generated document covers only endpoints that carry OpenApiEndpointMetadata. The
// apiEndpoints group below adds that metadata, so every route mapped on the group is included.
builder.Services.AddSwaggerGen(options =>
{
    options.SwaggerDoc("v1", new()
    {
        Title = "Brilelor API",
        Version = "v1",
        Description = "Company cabinet endpoints require a verified BRILELOR-backed local account session. Protected legacy fiscal operations require a cashier bearer token. The server listens on loopback; state-changing cabinet requests and key import validate the request origin."
    });
    options.DocInclusionPredicate((documentName, description) => documentName == "v1"
        && description.ActionDescriptor.EndpointMetadata.OfType<OpenApiEndpointMetadata>().Any());
    // Declares the HTTP bearer scheme. Attaching it to operations is left to the document filter
    // registered next.
    options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
    {
        Type = SecuritySchemeType.Http,
        Scheme = "bearer",
        Description = "Cashier access token returned by POST /api/Auth/Login."
    });
    options.DocumentFilter<BearerSecurityDocumentFilter>();
});
builder.Host.UseWindowsService(options =>
{
    options.ServiceName = "Brilelor";
});
#pragma warning disable CA1416 // The service host is Windows-only, matching UseWindowsService above.
builder.WebHost.ConfigureKestrel(options =>
{
    // Localhost serves the bounded local API without a socket idle ceiling. The
    // container-oriented six-minute ceiling otherwise drops the authenticated
    // Brilelor desktop channel while a cashier workspace is deliberately left open.
    options.Limits.KeepAliveTimeout = Timeout.InfiniteTimeSpan;
    // ListenLocalhost binds the loopback interfaces only, so the API is not reachable from other
    // machines on this port.
    options.ListenLocalhost(port);
});
#pragma warning restore CA1416

// Default providers are removed so log output goes through the Serilog configuration below.
builder.Logging.ClearProviders();
builder.Logging.AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", LogLevel.Warning);
// Sinks from configuration are extended with the console and a daily rolling file in the logs
// folder. Serilog inserts the date before the extension of the cashier- name and keeps the newest
// 14 files.
builder.Host.UseSerilog((context, _, logger) => logger
    .ReadFrom.Configuration(context.Configuration)
    .WriteTo.Console()
    .WriteTo.File(
        Path.Combine(dataPaths.Logs, "cashier-.log"),
        rollingInterval: Serilog.RollingInterval.Day,
        retainedFileCountLimit: 14,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}"));

// Path, data-store and encrypted-store singletons are constructed here with the resolved data
// paths, so every consumer shares the same folders and the same store instances.
builder.Services.AddSingleton(dataPaths);
builder.Services.AddSingleton(localDataStore);
builder.Services.AddSingleton<UpdateProgressStore>();
builder.Services.AddSingleton(new EncryptedCertificateStore(dataPaths));
builder.Services.AddSingleton(new EncryptedBrilelorTokenStore(dataPaths));
builder.Services.AddSingleton(new BrilelorLicenseAccountStore(dataPaths));
builder.Services.AddSingleton(serviceProvider => new BrilelorServerEndpoints(
    serviceProvider.GetRequiredService<IConfiguration>(),
    serviceProvider.GetRequiredService<IHostEnvironment>()));
// Typed clients get their HttpClient from the factory. The license API client gives up after 15
// seconds.
builder.Services.AddHttpClient<BrilelorApiClient>(client => client.Timeout = TimeSpan.FromSeconds(15));
builder.Services.AddHttpClient<UpdateChecker>();
builder.Services.AddSingleton<BridgeManagementProxy>();
builder.Services.AddSingleton<MariaBridgeUpdateProxy>();
// The bridge clients do not follow redirects, so a redirect from a bridge comes back to the caller
// as the response itself. The print client allows 120 seconds, against 8 for the others.
builder.Services.AddHttpClient("MariaBridge", client => client.Timeout = TimeSpan.FromSeconds(8))
    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
    {
        AllowAutoRedirect = false
    });
builder.Services.AddHttpClient("MgBridge", client => client.Timeout = TimeSpan.FromSeconds(8))
    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
    {
        AllowAutoRedirect = false
    });
builder.Services.AddHttpClient("MgBridgePrint", client => client.Timeout = TimeSpan.FromSeconds(120))
    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
    {
        AllowAutoRedirect = false
    });
// This runs each time a PublicAuth client is created, so a bad base URL fails on the first auth
// request rather than at startup. The URL must be absolute HTTP(S) with no user info, query or
// fragment.
builder.Services.AddHttpClient("PublicAuth", (serviceProvider, client) =>
{
    var environment = serviceProvider.GetRequiredService<IHostEnvironment>();
    var rawBaseUrl = serviceProvider.GetRequiredService<IConfiguration>()["PublicAuth:BaseUrl"]
        ?? "https://accounts.example";
    if (!Uri.TryCreate(rawBaseUrl, UriKind.Absolute, out var baseUri)
        || baseUri.Scheme is not ("http" or "https")
        || !string.IsNullOrEmpty(baseUri.UserInfo)
        || !string.IsNullOrEmpty(baseUri.Query)
        || !string.IsNullOrEmpty(baseUri.Fragment))
    {
        throw new InvalidOperationException("PublicAuth:BaseUrl must be an absolute HTTP(S) URL without credentials, query, or fragment.");
    }

    // Plain HTTP is accepted only in the Development environment.
    if (!environment.IsDevelopment() && baseUri.Scheme != Uri.UriSchemeHttps)
    {
        throw new InvalidOperationException("PublicAuth:BaseUrl must use HTTPS outside development.");
    }

    client.BaseAddress = new Uri(baseUri.ToString().TrimEnd('/') + "/api/v1/public/auth/");
    client.Timeout = TimeSpan.FromSeconds(20);
});
builder.Services.AddSingleton<CertificateAuthorityRegistry>();
builder.Services.AddSingleton<IssuerTrustBundle>();
// Discovery is on by default. Its timeout defaults to 15 seconds and is clamped to 5–120, so 300
// becomes 120 and 1 becomes 5.
builder.Services.AddSingleton(new CertificateDiscoveryOptions(
    builder.Configuration.GetValue("Uapki:CertificateDiscovery:Enabled", true),
    Math.Clamp(builder.Configuration.GetValue("Uapki:CertificateDiscovery:TimeoutSeconds", 15), 5, 120)));
// No client-side timeout is set, so only cancellation tokens passed by callers bound these
// requests.
builder.Services.AddHttpClient<CmpClient>(client => client.Timeout = Timeout.InfiniteTimeSpan);
// Built eagerly so the same instance feeds DI and the fiscal client setup. Missing settings
// default to a 30-second timeout, testing mode off, an empty TSP list and a uapki-cache folder
// under the certificates path.
var taxServerOptions = new TaxServerOptions(
    builder.Configuration["Tax:BaseUrl"] ?? "https://fs.tax.gov.ua:8643/fs",
    builder.Configuration.GetValue("Tax:TimeoutSeconds", 30),
    builder.Configuration.GetValue("Tax:TestingMode", false),
    builder.Configuration.GetSection("Tax:TspUrls").Get<string[]>() ?? [],
    builder.Configuration["Uapki:LibraryDirectory"],
    Path.Combine(dataPaths.Certificates, "uapki-cache"));
builder.Services.AddSingleton(taxServerOptions);
builder.Services.AddSingleton<UapkiSessionFactory>();
builder.Services.AddSingleton<IssuerCertificateResolver>();
builder.Services.AddSingleton<UapkiCertificateInspector>();
builder.Services.AddSingleton<CashierCertificateHolderReader>();
builder.Services.AddHttpClient<DpsFiscalClient>((serviceProvider, client) =>
{
    var tax = serviceProvider.GetRequiredService<TaxServerOptions>();
    // The base address always ends in exactly one slash, so relative request paths append to it.
    // The configured timeout is clamped to 5–120 seconds, and the default of 30 stays 30.
    client.BaseAddress = new Uri(tax.BaseUrl.TrimEnd('/') + "/");
    client.Timeout = TimeSpan.FromSeconds(Math.Clamp(tax.TimeoutSeconds, 5, 120));
});
builder.Services.AddSingleton<UapkiDocumentSigner>();
// The interface resolves to the concrete signer singleton, so both registrations share one signer
// instance.
builder.Services.AddSingleton<IFiscalSigner>(serviceProvider => serviceProvider.GetRequiredService<UapkiDocumentSigner>());
builder.Services.AddSingleton<OfflineSyncSignal>();
builder.Services.AddSingleton<CashierExecutionContext>();
builder.Services.AddSingleton<CashierSessionManager>();
builder.Services.AddSingleton<LocalAccountSessionManager>();
// Created outside the container so the owner-lookup lambda, the session middleware and LocalApi
// hold the very instance DI hands out.
var localAccountExecutionContext = new LocalAccountExecutionContext();
builder.Services.AddSingleton(localAccountExecutionContext);
// Debug builds read verifier settings from configuration. All other builds use the production
// verifier.
builder.Services.AddSingleton(serviceProvider => BrilelorBuildInfo.IsDebugBuild
    ? BrilelorLicenseTicketVerifier.FromConfiguration(serviceProvider.GetRequiredService<IConfiguration>())
    : BrilelorLicenseTicketVerifier.Production());
builder.Services.AddSingleton<BrilelorLicenseGate>();
builder.Services.AddSingleton<FiscalService>();
builder.Services.AddSingleton<FiscalHistoryService>();
builder.Services.AddSingleton<FiscalPeriodicReportService>();
builder.Services.AddSingleton<FiscalDocumentRenderer>();
builder.Services.AddSingleton<FiscalLegacyApi>();
builder.Services.AddHostedService<BrilelorOutboxDeliveryService>();
builder.Services.AddHostedService<OfflineSyncService>();
builder.Services.AddHostedService<BrilelorLicenseRefreshService>();
builder.Services.AddHostedService<DailyDatabaseBackupService>();
// Registered as a singleton and then exposed as the hosted service through the factory. The update
// endpoints therefore receive the same running instance instead of a second copy.
builder.Services.AddSingleton<AutomaticUpdateService>();
builder.Services.AddHostedService(serviceProvider => serviceProvider.GetRequiredService<AutomaticUpdateService>());

var app = builder.Build();
// Reads the ambient session on every call, not once. It throws when the request has no
// authenticated local-account session bound by the middleware below.
Func<string> localOwnerIdentityId = () => localAccountExecutionContext.Current?.UserId
    ?? throw new InvalidOperationException("Бізнес-дані доступні лише для підтвердженого сеансу облікового запису.");
// LocalApi is configured with the shared port, store, context and owner lookup before the database
// is initialized.
LocalApi.Configure(port, localDataStore, localAccountExecutionContext, localOwnerIdentityId);
try
{
    // A failed initialization is logged as critical and rethrown, so the host never reaches Run
    // with an unusable database.
    localDataStore.Initialize();
}
catch (Exception exception)
{
    app.Logger.LogCritical(exception, "Local database initialization failed.");
    throw;
}

// CORS handling comes first, ahead of the logging and session middleware.
UseLocalhostCors(app);
// Per-request logging: adds the version header, logs /api/ requests on entry, and logs every
// completion with status and elapsed time. GET polls of the update status are left out unless they
// fail.
app.Use(async (context, next) =>
{
    BrilelorBuildInfo.AddVersionHeader(context);
    var logger = context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Brilelor.Http");
    var timer = Stopwatch.StartNew();
    var failureStatusCode = 0;
    var path = context.Request.Path.Value ?? string.Empty;
    var isUpdateStatusPoll = HttpMethods.IsGet(context.Request.Method) &&
        string.Equals(path, "/api/updates/status", StringComparison.OrdinalIgnoreCase);
    // Bodies are logged only for /api/ paths outside the auth, certificate, token, account,
    // key-import and MG routes. For those paths the log shows a placeholder instead.
    var logBody = path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) &&
        !path.StartsWith("/api/Auth", StringComparison.OrdinalIgnoreCase) &&
        !path.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase) &&
        !path.StartsWith("/api/public/auth/", StringComparison.OrdinalIgnoreCase) &&
        !path.StartsWith("/api/Certificates", StringComparison.OrdinalIgnoreCase) &&
        !path.StartsWith("/api/mg/", StringComparison.OrdinalIgnoreCase) &&
        !path.StartsWith("/api/companies/from-key", StringComparison.OrdinalIgnoreCase) &&
        !path.Contains("/certificates", StringComparison.OrdinalIgnoreCase) &&
        !path.Contains("/brilelor-token", StringComparison.OrdinalIgnoreCase) &&
        !path.Contains("/brilelor-account", StringComparison.OrdinalIgnoreCase) &&
        !path.StartsWith("/api/companies/import/uapki", StringComparison.OrdinalIgnoreCase) &&
        !path.Contains("/certificate/replacement", StringComparison.OrdinalIgnoreCase);

    if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) && !isUpdateStatusPoll)
    {
        var requestBody = string.Empty;
        if (logBody)
        {
            // Buffering and rewinding to position 0 let the endpoint read the body again from the
            // start. leaveOpen keeps the reader's disposal from closing the request stream.
            context.Request.EnableBuffering();
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, true, leaveOpen: true);
            requestBody = await reader.ReadToEndAsync(context.RequestAborted);
            context.Request.Body.Position = 0;
            // Long bodies are cut. A 5000-character body is logged as its first 4000 characters
            // followed by a truncation marker.
            if (requestBody.Length > 4000)
            {
                requestBody = requestBody[..4000] + "...(обрізано)";
            }
        }
        logger.LogInformation(
            "HTTP request {Method} {Path}{Query} Body={Body} TraceId={TraceId}",
            context.Request.Method,
            path,
            context.Request.QueryString.Value,
            logBody ? requestBody : "<приховано>",
            context.TraceIdentifier);
    }

    try
    {
        await next();
    }
    catch (Exception exception)
    {
        // When an exception escapes, the response status may still read 200, so 500 is recorded
        // for the completion log. The exception is rethrown for outer handlers.
        failureStatusCode = StatusCodes.Status500InternalServerError;
        logger.LogError(
            exception,
            "HTTP request failed. Method={Method} TraceId={TraceId}",
            context.Request.Method,
            context.TraceIdentifier);
        throw;
    }
    finally
    {
        timer.Stop();
        var statusCode = failureStatusCode == 0 ? context.Response.StatusCode : failureStatusCode;
        // The level follows the status: 500 and above is Error, 400–499 is Warning and the rest is
        // Information. A 404 is therefore logged as a Warning.
        var level = statusCode >= StatusCodes.Status500InternalServerError
            ? LogLevel.Error
            : statusCode >= StatusCodes.Status400BadRequest
                ? LogLevel.Warning
                : LogLevel.Information;
        // Successful status polls are not logged; a poll that ends with 400 or above still is.
        if (!isUpdateStatusPoll || statusCode >= StatusCodes.Status400BadRequest)
        {
            logger.Log(
                level,
                "HTTP request completed. Method={Method} Path={Path} StatusCode={StatusCode} ElapsedMs={ElapsedMs} TraceId={TraceId}",
                context.Request.Method, context.Request.Path.Value, statusCode, timer.ElapsedMilliseconds, context.TraceIdentifier);
        }
    }
});
// The signed-in local account (session cookie) is the owner of the company data of the request.
app.Use(async (context, next) =>
{
    // Requests without a valid session cookie continue with no ambient account. Handlers that call
    // the owner lookup then throw.
    var session = context.RequestServices.GetRequiredService<LocalAccountSessionManager>()
        .Authenticate(context.Request.Cookies[LocalAccountSessionManager.CookieName]);
    if (session is null)
    {
        await next();
        return;
    }
    // The session stays bound only for the downstream pipeline. Disposing the scope after next()
    // ends the binding once the request completes.
    using (localAccountExecutionContext.Use(session))
    {
        await next();
    }
});
// An empty prefix leaves routes unchanged. The metadata marks every endpoint in the group for the
// Swagger document as not needing a bearer token.
var apiEndpoints = app.MapGroup("")
    .WithMetadata(new OpenApiEndpointMetadata(RequiresBearerToken: false))
    .WithTags("Local cabinet");
// Path of the static OpenAPI file. It is shared by the desktop client mapping and the legacy API
// mapping.
var openApiFile = Path.Combine(AppContext.BaseDirectory, "wwwroot", "openapi", "v1_API.json");
MapDesktopClientApi(app, apiEndpoints, port, openApiFile, localOwnerIdentityId, localAccountExecutionContext);
// Returns 404 unless the Maria bridge marker is available, not preview-only, and provides a
// management base URL. The response is never cached.
app.MapGet("/integrations/maria-installed.json", (HttpContext context, IHostEnvironment environment) =>
{
    context.Response.Headers.CacheControl = "no-store";
    var availability = BridgeMarkerValidator.ResolveAvailability(
        environment.ContentRootPath,
        environment,
        BridgeProductDescriptor.Maria);
    if (!availability.IsAvailable || availability.PreviewOnly || availability.ManagementBaseUrl is null)
    {
        return Results.NotFound();
    }

    return Results.Json(new
    {
        component = BridgeProductDescriptor.Maria.Component,
        appliesMarkerSchemaVersion = 1,
        managementBaseUrl = availability.ManagementBaseUrl,
        upgradableInPlace = false
    });
});

// Sets no-store on API, /app/ and Swagger responses. The public bridge paths listed here are
// exempt.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? string.Empty;
    var isPublicBridgeIntegration = path is "/integrations/maria-installed.json" or "/api/app-config"
        || path.StartsWith("/api/maria/", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/api/mg/", StringComparison.OrdinalIgnoreCase);
    if (!isPublicBridgeIntegration
        && (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/app/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/swagger/", StringComparison.OrdinalIgnoreCase)))
    {
        context.Response.Headers.CacheControl = "no-store";
    }
    await next();
});

// Reports MG bridge visibility from its marker. The OpenAPI link is shown only outside
// Development.
apiEndpoints.MapGet("/api/app-config", (IHostEnvironment environment) =>
{
    var mgAvailability = BridgeMarkerValidator.ResolveAvailability(
        environment.ContentRootPath,
        environment,
        BridgeProductDescriptor.Mg);

    return Results.Ok(new
    {
        showOpenApiLink = !environment.IsDevelopment(),
        mgIntegrationVisible = mgAvailability.IsAvailable,
        mgPreviewOnly = mgAvailability.PreviewOnly,
        mgManagementBaseUrl = mgAvailability.ManagementBaseUrl
    });
});

apiEndpoints.MapGet("/api/account/session", AccountSession);
// Invalidates the server-side session for the cookie, then deletes the cookie, and answers 204.
apiEndpoints.MapPost("/api/account/logout",
    (HttpContext context, LocalAccountSessionManager sessions) =>
    {
        sessions.Logout(context.Request.Cookies[LocalAccountSessionManager.CookieName]);
        context.Response.Cookies.Delete(LocalAccountSessionManager.CookieName);
        return Results.NoContent();
    });

apiEndpoints.MapPost("/api/auth/register", static async (
    AuthRegisterRequest request,
    IHttpClientFactory clients,
    HttpContext context) =>
{
    // Checks run before anything is forwarded: a valid email, short-text names, a password of
    // 6–100 characters, and an optional partner code of at most 100. Any failure returns a 400
    // with the validation code.
    if (!IsValidEmail(request.Email)
        || !IsValidShortText(request.FirstName)
        || !IsValidShortText(request.LastName)
        || request.Password is null || request.Password.Length is < 6 or > 100
        || request.PartnerCode?.Length > 100)
    {
        return Results.BadRequest(new { message = "Перевірте правильність введених даних.", code = "VALIDATION_ERROR" });
    }
    // The relative path "register" resolves against the PublicAuth base address configured above.
    return await PostAuthRequestAsync(
        clients.CreateClient("PublicAuth"),
        "register",
        request,
        context.RequestAborted);
});
// Login is handled by AuthProxyEndpoints. It also receives the local session manager alongside the
// PublicAuth client factory.
apiEndpoints.MapPost("/api/public/auth/login",
    (AuthLoginRequest request, IHttpClientFactory clients, HttpContext context, LocalAccountSessionManager sessions)
        => AuthProxyEndpoints.LoginAsync(request, clients, context, sessions));
apiEndpoints.MapPost("/api/auth/password/reset-request", static async (
    AuthPasswordResetRequest request,
    IHttpClientFactory clients,
    HttpContext context) =>
{
    // Only the email is validated before the request is forwarded to "password/reset-request".
    if (!IsValidEmail(request.Email))
    {
        return Results.BadRequest(new { message = "Вкажіть коректну електронну пошту.", code = "VALIDATION_ERROR" });
    }
    return await PostAuthRequestAsync(
        clients.CreateClient("PublicAuth"),
        "password/reset-request",
        request,
        context.RequestAborted);
});

apiEndpoints.MapGet("/api/health",
    () => Results.Ok(new { status = "ok", product = "Brilelor", version = BrilelorBuildInfo.Version }));

// Reads the stored update progress. The logging middleware skips this GET unless it returns an
// error.
apiEndpoints.MapGet("/api/updates/status", async (
    UpdateProgressStore progressStore,
    CancellationToken cancellationToken) =>
{
    return Results.Ok(await progressStore.ReadStatusAsync(cancellationToken));
});

apiEndpoints.MapPost("/api/updates/check", (
    HttpContext context,
    AutomaticUpdateService updateService,
    CancellationToken cancellationToken) =>
    UpdateRequestEndpoints.CheckAsync(context, updateService, cancellationToken));

// The bridge's status code is passed through, and a missing body is replaced with "{}" so the
// response is always JSON.
apiEndpoints.MapGet("/api/maria/updates/status", async (
    HttpContext context,
    MariaBridgeUpdateProxy proxy,
    CancellationToken cancellationToken) =>
{
    context.Response.Headers.CacheControl = "no-store";
    var result = await proxy.SendAsync(HttpMethod.Get, cancellationToken);
    return Results.Content(result.Body ?? "{}", "application/json", statusCode: result.StatusCode);
});

apiEndpoints.MapPost("/api/maria/updates/check", (
    HttpContext context,
    MariaBridgeUpdateProxy proxy,
    CancellationToken cancellationToken) =>
    UpdateRequestEndpoints.CheckBridgeAsync(context, proxy, cancellationToken));

apiEndpoints.MapMethods("/api/maria/bridge/{**path}", ["GET", "PUT", "POST"], async (
    HttpContext context,
    MariaBridgeUpdateProxy proxy,
    CancellationToken cancellationToken) =>
{
    context.Response.Headers.CacheControl = "no-store";
    JsonElement? body = null;
    // The body is parsed only when a length is declared or the server reports that the request can
    // have a body. Otherwise null is forwarded.
    if (context.Request.ContentLength is > 0 || context.Features.Get<IHttpRequestBodyDetectionFeature>()?.CanHaveBody == true)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(context.Request.Body, cancellationToken: cancellationToken);
            // The root element is cloned because the JsonDocument that owns its memory is disposed
            // at the end of this using block.
            body = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return Results.BadRequest(new { message = "Request body must be valid JSON.", code = "INVALID_JSON" });
        }
    }

    // The route accepts only GET, PUT and POST, so the throwing branch is not reachable through
    // this mapping.
    var method = context.Request.Method switch
    {
        "GET" => HttpMethod.Get,
        "PUT" => HttpMethod.Put,
        "POST" => HttpMethod.Post,
        _ => throw new InvalidOperationException("The MariaBridge proxy received an unsupported HTTP method.")
    };
    // The catch-all segment after /bridge/ becomes the target path. It is empty when nothing
    // follows.
    var targetPath = context.Request.RouteValues["path"]?.ToString() ?? string.Empty;
    var result = await proxy.SendManagementAsync(method, targetPath, body, cancellationToken);
    return Results.Content(result.Body ?? "{}", "application/json", statusCode: result.StatusCode);
});

// Same status pass-through as the Maria route, but through the shared management proxy with the MG
// descriptor.
apiEndpoints.MapGet("/api/mg/updates/status", async (
    HttpContext context,
    BridgeManagementProxy proxy,
    CancellationToken cancellationToken) =>
{
    context.Response.Headers.CacheControl = "no-store";
    var result = await proxy.SendUpdateAsync(
        BridgeProductDescriptor.Mg,
        HttpMethod.Get,
        cancellationToken);
    return Results.Content(result.Body ?? "{}", "application/json", statusCode: result.StatusCode);
});

apiEndpoints.MapPost("/api/mg/updates/check", (
    HttpContext context,
    BridgeManagementProxy proxy,
    CancellationToken cancellationToken) =>
    UpdateRequestEndpoints.CheckBridgeAsync(
        context,
        proxy,
        BridgeProductDescriptor.Mg,
        cancellationToken));

// Mirrors the Maria bridge proxy: JSON body cloned or null, only GET/PUT/POST mapped, and the
// catch-all path and status forwarded to the MG management endpoint.
apiEndpoints.MapMethods("/api/mg/bridge/{**path}", ["GET", "PUT", "POST"], async (
    HttpContext context,
    BridgeManagementProxy proxy,
    CancellationToken cancellationToken) =>
{
    context.Response.Headers.CacheControl = "no-store";
    JsonElement? body = null;
    if (context.Request.ContentLength is > 0 || context.Features.Get<IHttpRequestBodyDetectionFeature>()?.CanHaveBody == true)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(context.Request.Body, cancellationToken: cancellationToken);
            body = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return Results.BadRequest(new { message = "Request body must be valid JSON.", code = "INVALID_JSON" });
        }
    }

    var method = context.Request.Method switch
    {
        "GET" => HttpMethod.Get,
        "PUT" => HttpMethod.Put,
        "POST" => HttpMethod.Post,
        _ => throw new InvalidOperationException("The MG proxy received an unsupported HTTP method.")
    };
    var targetPath = context.Request.RouteValues["path"]?.ToString() ?? string.Empty;
    var result = await proxy.SendManagementAsync(
        BridgeProductDescriptor.Mg,
        method,
        targetPath,
        body,
        cancellationToken);
    return Results.Content(result.Body ?? "{}", "application/json", statusCode: result.StatusCode);
});

// Read, save and delete of a company's stored token all go to CompanyLocalEndpoints. Only the read
// passes checkOrigin: false.
apiEndpoints.MapGet("/api/companies/{companyId}/brilelor-token",
    (string companyId, HttpContext context, LocalDataStore store, EncryptedBrilelorTokenStore tokenStore) =>
        CompanyLocalEndpoints.GetBrilelorToken(companyId, context, store, tokenStore, checkOrigin: false));
apiEndpoints.MapPut("/api/companies/{companyId}/brilelor-token",
    (string companyId, BrilelorTokenSaveRequest request, HttpContext context, LocalDataStore store, EncryptedBrilelorTokenStore tokenStore) =>
        CompanyLocalEndpoints.SaveBrilelorToken(companyId, request, context, store, tokenStore));
apiEndpoints.MapDelete("/api/companies/{companyId}/brilelor-token",
    (string companyId, HttpContext context, LocalDataStore store, EncryptedBrilelorTokenStore tokenStore) =>
        CompanyLocalEndpoints.DeleteBrilelorToken(companyId, context, store, tokenStore));
apiEndpoints.MapGet("/api/companies/{companyId}/license-email",
    (string companyId, HttpContext context, LocalDataStore store, BrilelorLicenseAccountStore accountStore) =>
        CompanyLocalEndpoints.GetLicenseEmail(companyId, context, store, accountStore));
apiEndpoints.MapPut("/api/companies/{companyId}/license-email",
    (string companyId, HttpContext context, LocalDataStore store, BrilelorLicenseAccountStore accountStore) =>
        CompanyLocalEndpoints.ClearLicenseEmail(companyId, context, store, accountStore));
apiEndpoints.MapGet("/api/companies/{companyId}/operator/{userId}/state",
        (string companyId, string userId, HttpContext context, LocalDataStore store, FiscalService fiscal, CashierExecutionContext cashierContext, CancellationToken cancellationToken) =>
            OperatorWorkspace.GetStateAsync(companyId, userId, context, store, fiscal, cashierContext, cancellationToken));
apiEndpoints.MapPost("/api/companies/{companyId}/operator/{userId}/open-shift",
        (string companyId, string userId, HttpContext context, LocalDataStore store, FiscalService fiscal, CashierExecutionContext cashierContext, CancellationToken cancellationToken) =>
            OperatorWorkspace.OpenShiftAsync(companyId, userId, context, store, fiscal, cashierContext, cancellationToken));
// When Operation is set, CashIn is derived from it: true only for CashDocumentKind.CashIn, false
// for any other kind. When Operation is null, the request passes through unchanged.
apiEndpoints.MapPost("/api/companies/{companyId}/operator/{userId}/cash",
        (string companyId, string userId, OperatorCashRequest request, HttpContext context, LocalDataStore store, FiscalService fiscal, CashierExecutionContext cashierContext, CancellationToken cancellationToken) =>
            OperatorWorkspace.CashAsync(
                companyId,
                userId,
                request.Operation is null ? request : request with { CashIn = (CashDocumentKind)request.Operation == CashDocumentKind.CashIn },
                context, store, fiscal, cashierContext, cancellationToken));
// When Items is present it replaces Products. PaymentMethod is set only for exactly one payment:
// Cash maps to "cash", Card to "card", and other forms, zero payments or several payments map to
// null.
apiEndpoints.MapPost("/api/companies/{companyId}/operator/{userId}/sale",
        (string companyId, string userId, OperatorSaleRequest request, HttpContext context, LocalDataStore store, FiscalService fiscal, FiscalHistoryService history, FiscalDocumentRenderer renderer, CashierExecutionContext cashierContext, CancellationToken cancellationToken) =>
            OperatorWorkspace.SaleAsync(
                companyId,
                userId,
                request.Items is null ? request : request with
                {
                    Products = request.Items,
                    // One payment form per receipt, as the shared body fiscalizes it.
                    PaymentMethod = request.Payments is [var payment]
                        ? (PaymentForm)payment.PaymentForm switch { PaymentForm.Cash => "cash", PaymentForm.Card => "card", _ => null }
                        : null
                },
                context, store, fiscal, history, renderer, cashierContext, cancellationToken));
apiEndpoints.MapPost("/api/companies/{companyId}/operator/{userId}/x-report",
        (string companyId, string userId, HttpContext context, LocalDataStore store, FiscalService fiscal, CashierExecutionContext cashierContext, CancellationToken cancellationToken) =>
            OperatorWorkspace.XReportAsync(companyId, userId, context, store, fiscal, cashierContext, cancellationToken));
apiEndpoints.MapPost("/api/companies/{companyId}/operator/{userId}/z-report",
        (string companyId, string userId, HttpContext context, LocalDataStore store, FiscalService fiscal, FiscalHistoryService history, FiscalDocumentRenderer renderer, CashierExecutionContext cashierContext, CancellationToken cancellationToken) =>
            OperatorWorkspace.CloseShiftAsync(companyId, userId, context, store, fiscal, history, renderer, cashierContext, cancellationToken));
apiEndpoints.MapPut("/api/companies/{companyId}/settings/automatic-cash-withdrawal",
    static (string companyId, AutomaticCashWithdrawalSaveRequest request) =>
        CompanyLocalEndpoints.SaveAutomaticCashWithdrawal(companyId, request));
apiEndpoints.MapPut("/api/companies/{companyId}/settings/ignore-offline-chain-limit",
    static (string companyId, IgnoreOfflineChainLimitSaveRequest request) =>
        CompanyLocalEndpoints.SaveIgnoreOfflineChainLimit(companyId, request));

// Cursor paging. take must be 1–100 and defaults to 25. search may be at most 128 characters and
// must pass IsValidSearch. afterDate and afterId must come together: afterDate without afterId
// gives true != false, which is a 400.
apiEndpoints.MapGet("/api/companies/{companyId}/registers/{fiscalNumber}/documents/page", (
        string companyId, string fiscalNumber, DateTimeOffset? from, DateTimeOffset? to,
        string? kind, string? documentType, string? search, DateTimeOffset? afterDate, string? afterId,
        int? take, bool? includeCount, FiscalHistoryService history) =>
{
    if (!IsValidDateRange(from, to))
    {
        return Results.BadRequest(new { message = "Некоректний період: початок має передувати завершенню, а тривалість не може перевищувати 366 днів." });
    }
    if (kind is not ("receipts" or "reports"))
    {
        return Results.BadRequest(new { message = "Параметр kind має бути receipts або reports." });
    }
    if (!IsValidDocumentType(documentType))
    {
        return Results.BadRequest(new { message = "Некоректний тип документа." });
    }
    if (take is < 1 or > 100 || search is { Length: > 128 }
        || !IsValidSearch(search)
        || afterDate.HasValue != !string.IsNullOrWhiteSpace(afterId)
        || afterId is { Length: > 128 })
    {
        return Results.BadRequest(new { message = "Пошук має містити лише літери й цифри; параметри пагінації мають бути коректними." });
    }
    try
    {
        return Results.Ok(history.ListDocumentsPage(
            companyId, fiscalNumber, from, to, kind, documentType, search,
            afterDate, afterId, take ?? 25, includeCount ?? true));
    }
    catch (FiscalRequestException exception)
    {
        // Fiscal request failures keep their own status code, and the message is returned with the
        // build version attached.
        return Results.Problem(statusCode: exception.StatusCode, detail: BrilelorBuildInfo.WithVersion(exception.Message));
    }
});

// Same period, search and cursor rules as the documents page, without the kind and type filters.
apiEndpoints.MapGet("/api/companies/{companyId}/registers/{fiscalNumber}/shifts/page", (
        string companyId, string fiscalNumber, DateTimeOffset? from, DateTimeOffset? to,
        string? search, DateTimeOffset? afterDate, string? afterId, int? take, bool? includeCount,
        FiscalHistoryService history) =>
{
    if (!IsValidDateRange(from, to))
    {
        return Results.BadRequest(new { message = "Некоректний період: початок має передувати завершенню, а тривалість не може перевищувати 366 днів." });
    }
    if (take is < 1 or > 100 || search is { Length: > 128 }
        || !IsValidSearch(search)
        || afterDate.HasValue != !string.IsNullOrWhiteSpace(afterId)
        || afterId is { Length: > 128 })
    {
        return Results.BadRequest(new { message = "Пошук має містити лише літери й цифри; параметри пагінації мають бути коректними." });
    }
    try
    {
        return Results.Ok(history.ListShiftsPage(
            companyId, fiscalNumber, from, to, search, afterDate, afterId,
            take ?? 25, includeCount ?? true));
    }
    catch (FiscalRequestException exception)
    {
        return Results.Problem(statusCode: exception.StatusCode, detail: BrilelorBuildInfo.WithVersion(exception.Message));
    }
});

// Offset paging defaults to skip 0 and take 100. kind must be receipts or reports.
apiEndpoints.MapGet("/api/companies/{companyId}/registers/{fiscalNumber}/documents", (
        string companyId, string fiscalNumber, DateTimeOffset? from, DateTimeOffset? to,
        string? kind, int? skip, int? take, FiscalHistoryService history) =>
{
    if (!IsValidDateRange(from, to))
    {
        return Results.BadRequest(new { message = "Некоректний період: початок має передувати завершенню, а тривалість не може перевищувати 366 днів." });
    }
    if (kind is not ("receipts" or "reports"))
    {
        return Results.BadRequest(new { message = "Параметр kind має бути receipts або reports." });
    }
    try
    {
        return Results.Ok(history.ListDocuments(
            companyId, fiscalNumber, from, to, kind, skip ?? 0, take ?? 100));
    }
    catch (FiscalRequestException exception)
    {
        return Results.Problem(statusCode: exception.StatusCode, detail: BrilelorBuildInfo.WithVersion(exception.Message));
    }
});
apiEndpoints.MapGet("/api/companies/{companyId}/registers/{fiscalNumber}/shifts", (
        string companyId, string fiscalNumber, DateTimeOffset? from, DateTimeOffset? to,
        FiscalHistoryService history) =>
{
    if (!IsValidDateRange(from, to))
    {
        return Results.BadRequest(new { message = "Некоректний період: початок має передувати завершенню, а тривалість не може перевищувати 366 днів." });
    }
    try
    {
        return Results.Ok(history.ListShifts(companyId, fiscalNumber, from, to));
    }
    catch (FiscalRequestException exception)
    {
        return Results.Problem(statusCode: exception.StatusCode, detail: BrilelorBuildInfo.WithVersion(exception.Message));
    }
});
apiEndpoints.MapPost("/api/companies/{companyId}/registers/{fiscalNumber}/history/shifts", async (
        string companyId,
        string fiscalNumber,
        HistoryPeriodRequest request,
        FiscalHistoryService history,
        CancellationToken cancellationToken) =>
{
    // Both bounds must be present in the body and form a valid range, at most 366 days with the
    // start first.
    if (request.From is not { } from || request.To is not { } to
        || !IsValidDateRange(from, to))
    {
        return Results.BadRequest(new
        {
            message = "Некоректний період: початок має передувати завершенню, а тривалість не може перевищувати 366 днів."
        });
    }

    try
    {
        return Results.Ok(await history.FetchShiftsAsync(companyId, fiscalNumber, from, to, cancellationToken));
    }
    catch (Exception exception) when (IsFiscalError(exception))
    {
        return ToFiscalErrorResult(exception);
    }
});
apiEndpoints.MapPost("/api/companies/{companyId}/registers/{fiscalNumber}/history/shifts/{shiftId}/import", async (
        string companyId,
        string fiscalNumber,
        string shiftId,
        FiscalHistoryService history,
        CancellationToken cancellationToken) =>
{
    try
    {
        return Results.Ok(await history.ImportShiftAsync(companyId, fiscalNumber, shiftId, cancellationToken));
    }
    catch (Exception exception) when (IsFiscalError(exception))
    {
        return ToFiscalErrorResult(exception);
    }
});
apiEndpoints.MapPost("/api/companies/{companyId}/registers/{fiscalNumber}/periodic-report", (
        string companyId, string fiscalNumber, PeriodicReportRequest request,
        FiscalPeriodicReportService reports) =>
{
    // The report is built from the range and rendered as plain text, with a paper width that
    // defaults to 53.
    if (request.StartDate is null || request.EndDate is null || !IsValidDateRange(request.StartDate, request.EndDate))
    {
        return Results.BadRequest(new { message = "Некоректний період: початок має передувати завершенню, а тривалість не може перевищувати 366 днів." });
    }
    try
    {
        var report = reports.Build(companyId, fiscalNumber, request.StartDate!.Value, request.EndDate!.Value);
        return Results.Text(
            FiscalPeriodicReportService.RenderText(report, request.PaperWidth ?? 53),
            "text/plain; charset=utf-8");
    }
    catch (Exception exception) when (IsFiscalError(exception))
    {
        return ToFiscalErrorResult(exception);
    }
});
apiEndpoints.MapPost("/api/companies/{companyId}/periodic-report/pdf", (
    PeriodicReportPdfRequest request, FiscalDocumentRenderer renderer) =>
{
    // Non-blank text and a paper width of exactly 53 or 80 are required before a PDF is rendered.
    if (string.IsNullOrWhiteSpace(request.Text)
        || request.PaperWidth is not (53 or 80))
    {
        return Results.BadRequest(new { message = "Передайте текст звіту та ширину паперу 53 або 80." });
    }
    return Results.File(
        renderer.RenderPeriodicReportPdf(request.Text, request.PaperWidth),
        "application/pdf",
        "periodic-report.pdf");
});
// Returns the rendered view, or 404 when the document is not found for the company.
apiEndpoints.MapGet("/api/companies/{companyId}/documents/{documentId}",
    (string companyId, string documentId, FiscalHistoryService history, FiscalDocumentRenderer renderer) =>
        history.GetDocument(companyId, documentId) is { } content
        ? Results.Ok(renderer.RenderView(content))
        : Results.NotFound());
apiEndpoints.MapGet("/api/companies/{companyId}/documents/{documentId}/export",
    (string companyId, string documentId, string? format, FiscalHistoryService history, FiscalDocumentRenderer renderer) =>
    {
        if (format is not ("txt" or "pdf"))
        {
            return Results.BadRequest(new { message = "Формат експорту має бути txt або pdf." });
        }
        if (history.GetDocument(companyId, documentId) is not { } content)
        {
            return Results.NotFound();
        }
        var view = renderer.RenderView(content);
        var bytes = format == "pdf" ? renderer.RenderPdf(view) : renderer.RenderTxt(view);
        // The file name uses the fiscal number, then the offline fiscal number, then the id. Only
        // letters, digits, '-' and '.' are kept, so "AB 12/3" exported as pdf becomes
        // check-AB123.pdf.
        var fileNumber = content.Document.FiscalNumber ?? content.Document.OfflineFiscalNumber ?? content.Document.Id;
        var safeFileNumber = new string(fileNumber.Where(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.').ToArray());
        return Results.File(
            bytes,
            format == "pdf" ? "application/pdf" : "text/plain; charset=utf-8",
            $"check-{safeFileNumber}.{format}");
    });
apiEndpoints.MapGet("/api/companies/{companyId}/certificates/{certificateId}/holder",
        (string companyId, string certificateId, CashierCertificateHolderReader reader) =>
            CompanyLocalEndpoints.GetCertificateHolder(companyId, certificateId, reader));

// POST passes a null user id so SaveUser creates a user; the PUT below passes the route id to
// update one.
apiEndpoints.MapPost("/api/companies/{companyId}/users", (
        string companyId, CashierUserSaveRequest request, CashierSessionManager cashierSessions, CashierCertificateHolderReader certificateReader) =>
            CompanyLocalEndpoints.SaveUser(companyId, null, request, cashierSessions, certificateReader));

apiEndpoints.MapPut("/api/companies/{companyId}/users/{userId}", (
        string companyId, string userId, CashierUserSaveRequest request,
        CashierSessionManager cashierSessions, CashierCertificateHolderReader certificateReader) =>
            CompanyLocalEndpoints.SaveUser(companyId, userId, request, cashierSessions, certificateReader));

apiEndpoints.MapPost("/api/companies/{companyId}/users/refresh-shifts", (
    string companyId, LocalDataStore store, FiscalService fiscalService,
    CashierExecutionContext cashierContext, CancellationToken cancellationToken) =>
        CompanyLocalEndpoints.RefreshRegistersAsync(companyId, store, fiscalService, cashierContext, cancellationToken));


// Register activation and registration refresh are delegated to CompanyLocalEndpoints.
apiEndpoints.MapPut("/api/companies/{companyId}/registers/{fiscalNumber}/active", (
        string companyId, string fiscalNumber, RegisterActiveRequest request) =>
            CompanyLocalEndpoints.SaveRegisterActive(companyId, fiscalNumber, request));

apiEndpoints.MapPost("/api/companies/{companyId}/registers/refresh",
        (string companyId, FiscalService fiscalService, CancellationToken cancellationToken) =>
            CompanyLocalEndpoints.CompleteRegistrationAsync(companyId, fiscalService, cancellationToken));

// Company creation from an uploaded key takes everything it needs from the request context,
// including the body.
apiEndpoints.MapPost("/api/companies/from-key", (
    HttpContext context,
    EncryptedCertificateStore certificateStore,
    BrilelorLicenseAccountStore accountStore,
    CashierSessionManager cashierSessions,
    UapkiCertificateInspector certificateInspector,
    FiscalService fiscalService,
    ILoggerFactory loggerFactory,
    CancellationToken cancellationToken) =>
        CompanyLocalEndpoints.AddCompanyFromKeyAsync(
            context,
            certificateStore,
            accountStore,
            cashierSessions,
            certificateInspector,
            fiscalService,
            loggerFactory,
            cancellationToken));

// The summary and description become the OpenAPI text for this operation.
apiEndpoints.MapPost("/api/companies/{companyId}/certificates/{certificateId}/replace", (
        string companyId, string certificateId, HttpContext context, LocalDataStore store,
        EncryptedCertificateStore certificateStore, UapkiCertificateInspector certificateInspector,
        FiscalService fiscalService, CashierSessionManager cashierSessions,
        ILoggerFactory loggerFactory, CancellationToken cancellationToken) =>
        CompanyLocalEndpoints.ReplaceCertificateAsync(
            companyId, certificateId, context, store, certificateStore, certificateInspector, fiscalService,
            cashierSessions, loggerFactory, cancellationToken))
    .WithSummary("Оновити ключ і сертифікат компанії")
    .WithDescription("Перевіряє tax ID нового КЕП і доступ до всіх активних незакритих кас через підписаний DPS Objects. Сертифікат та пов'язані дані змінюються атомарно лише після успішної перевірки.");

apiEndpoints.MapPost("/api/companies/{companyId}/certificates", (
        string companyId, HttpContext context, LocalDataStore store, EncryptedCertificateStore certificateStore,
        UapkiCertificateInspector certificateInspector, FiscalService fiscalService,
        ILoggerFactory loggerFactory, CancellationToken cancellationToken) =>
        CompanyLocalEndpoints.AddCertificateAsync(
            companyId, context, store, certificateStore, certificateInspector, fiscalService, loggerFactory, cancellationToken))
    .WithSummary("Додати ще один ключ і сертифікат компанії")
    .WithDescription("Перевіряє, що tax ID КЕП збігається з компанією, і виконує підписаний DPS Objects. Після успіху сертифікат стає доступним для призначення касирам.");

// The local API helpers receive the folder holding the database file and the process stopwatch
// started at launch.
MapWindowsLocalApi(apiEndpoints, port, localDataStore, localOwnerIdentityId, localAccountExecutionContext,
    app.Configuration, Path.GetDirectoryName(dataPaths.DatabaseFile)!, backendProcessStopwatch);
MapCompanyCashierEndpoints(apiEndpoints, localDataStore, localOwnerIdentityId);

// Legacy operations resolve FiscalLegacyApi from the request services for each call and are
// cancelled when the client aborts.
LegacyApiEndpoints.Map(
    app,
    openApiFile,
    (context, operation) => context.RequestServices.GetRequiredService<FiscalLegacyApi>()
        .HandleAsync(context, operation, context.RequestAborted));
// Browser navigations to page paths are redirected into /app/. For example, "/" goes to
// /app/app.html and "/cashier.html" goes to /app/cashier.html. The redirect applies only when
// Accept lists text/html or application/xhtml+xml, so other clients fall through.
app.Use(async (context, next) =>
{
    var requestedPath = context.Request.Path.Value ?? string.Empty;
    var page = requestedPath.Equals("/licensing", StringComparison.OrdinalIgnoreCase)
        ? "licensing.html"
        : requestedPath.Equals("/account/sign-in", StringComparison.OrdinalIgnoreCase)
            ? "account.html"
        : requestedPath.Equals("/cashier", StringComparison.OrdinalIgnoreCase)
            || requestedPath.Equals("/cashier.html", StringComparison.OrdinalIgnoreCase)
            ? "cashier.html"
        : requestedPath.Equals("/", StringComparison.OrdinalIgnoreCase) ? "app.html" : string.Empty;
    if (context.Request.GetTypedHeaders().Accept.Any(header =>
        header.MediaType.Equals("text/html", StringComparison.OrdinalIgnoreCase) ||
        header.MediaType.Equals("application/xhtml+xml", StringComparison.OrdinalIgnoreCase)) &&
        page.Length > 0)
    {
        context.Response.Redirect("/app/" + page);
        return;
    }
    await next();
});

// Serves Swagger UI under /swagger, reading the document produced by the SwaggerGen setup above.
app.UseSwaggerUI(options =>
{
    options.RoutePrefix = "swagger";
    options.SwaggerEndpoint("/swagger/v1/swagger.json", "Brilelor Local API v1");
    options.DocumentTitle = "Brilelor Local API";
});
// Blocks until the host shuts down.
app.Run();

public partial class Program
{
    // The signed-in local account; GET /api/account/session and GET /api/me.
    static IResult AccountSession(HttpContext context, LocalAccountSessionManager sessions)
    {
        // Without a valid session cookie this answers 401. Otherwise it returns the user's id,
        // email and name with the session expiry, and marks the response no-store.
        var currentSession = sessions.Authenticate(context.Request.Cookies[LocalAccountSessionManager.CookieName]);
        if (currentSession is null)
        {
            return Results.Unauthorized();
        }
        context.Response.Headers.CacheControl = "no-store";
        return Results.Ok(new
        {
            user = new
            {
                id = currentSession.UserId,
                email = currentSession.Email,
                name = currentSession.Name
            },
            sessionExpiresAtUtc = currentSession.ExpiresAtUtc
        });
    }
}
