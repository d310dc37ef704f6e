using System.Runtime.InteropServices;
using Serilog;
using Brilelor.Windows.Infrastructure;

public partial class Program {
    public static void Main(string[] args) {
        var builder = WebApplication.CreateBuilder(args);
        // Default providers are removed so that all logging goes through Serilog only.
        builder.Logging.ClearProviders();
        var logDirectory = Path.Combine(AppContext.BaseDirectory, "data", "logs");
        // The file sink writes into this directory, so it is created before the host starts.
        Directory.CreateDirectory(logDirectory);
        builder.Host.UseWindowsService(o => o.ServiceName = "Brilelor")
            .UseSerilog((context, services, configuration) => configuration
                .ReadFrom.Configuration(context.Configuration)
                .ReadFrom.Services(services)
                .Enrich.FromLogContext()
                .WriteTo.File(
                Path.Combine(logDirectory, "brilelor-.log"), rollingInterval: RollingInterval.Day));
        builder.Services.AddHttpClient<DpsClient>(client => {
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Brilelor/" + BrilelorBuildInfo.Version);
        }).SetHandlerLifetime(TimeSpan.FromMinutes(5));
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(options => {
            options.SwaggerDoc("v1", new Microsoft.OpenApi.OpenApiInfo {Title = "Brilelor Local API", Version = BrilelorBuildInfo.Version});
        });
        builder.Services.AddSingleton(new AppPaths(AppContext.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));
        builder.Services.AddSingleton<LocalDataStore>();
        // Preferences come from the single LocalDataStore instance rather than being a separately
        // constructed object.
        builder.Services.AddSingleton(sp => sp.GetRequiredService<LocalDataStore>().Preferences);
        builder.Services.AddSingleton(sp => new BrilelorLicenseAccountStore(sp.GetRequiredService<LocalDataStore>().LicenseDatabasePath));
        builder.Services.AddSingleton<ProductConfigurationStore>();
        builder.Services.AddSingleton(_ => ProtectedDataSecretProtector.CreateMachine());
        builder.Services.AddSingleton(sp => new EncryptedCertificateStore(sp.GetRequiredService<AppPaths>().DataDirectory, sp.GetRequiredService<ISecretProtector>()));
        builder.Services.AddSingleton<RegistrarService>();
        builder.Services.AddSingleton<ProductConfigurationService>();
        builder.Services.AddSingleton<LocalAccountExecutionContext>();
        builder.Services.AddSingleton<BrilelorLicenseOwner>();
        builder.Services.AddSingleton<BrilelorLicenseProvider>();
        builder.Services.AddSingleton<SubscriptionActivationStateStore>();
        builder.Services.AddSingleton<SubscriptionActivationClient>();
        builder.Services.AddSingleton<ProgramUpdateStateStore>();
        builder.Services.AddSingleton<UpdateTrustRootProvider>();
        builder.Services.AddHttpClient<ProgramUpdateClient>();
        builder.Services.AddSingleton<UapkiInstallerService>();
        builder.Services.AddSingleton<UapkiCertificateInspector>();
        builder.Services.AddSingleton<FiscalService>();
        builder.Services.AddSingleton<FiscalRequestWindowProvider>();
        builder.Services.AddSingleton<AutomaticQueryOnlySyncService>();
        builder.Services.AddSingleton<UapkiSigningService>();
        builder.Services.AddSingleton<CashierSessionManager>();
        builder.Services.AddSingleton<CashierRuntimeService>();
        builder.Services.AddSingleton<IReceiptRegistrationObserver, CashierRuntimeService>();
        builder.Services.AddSingleton<LocalUserProfileImporter>();
        builder.Services.AddSingleton<ProfileMedia>();

        var app = builder.Build();
        var port = app.Configuration.GetValue("HTTP_PORT", 47321);
        // The service listens on loopback only; the port comes from HTTP_PORT and defaults to
        // 47321.
        app.Urls.Add($"http://127.0.0.1:{port}");
        var localAccountExecutionContext = app.Services.GetRequiredService<LocalAccountExecutionContext>();
        var localDataStore = app.Services.GetRequiredService<LocalDataStore>();
        var licenseAccounts = app.Services.GetRequiredService<BrilelorLicenseAccountStore>();
        // The owner is resolved on each call, inside each request, rather than once at startup.
        var localOwnerIdentityId = () => LocalAccountOwnerResolver.RequireOwnerIdentityId(localAccountExecutionContext);
        var activationState = app.Services.GetRequiredService<SubscriptionActivationStateStore>();
        var cashierSessions = app.Services.GetRequiredService<CashierSessionManager>();
        var certificateInspector = app.Services.GetRequiredService<UapkiCertificateInspector>();
        var fiscalService = app.Services.GetRequiredService<FiscalService>();
        var loggerFactory = app.Services.GetRequiredService<ILoggerFactory>();
        var profileMedia = app.Services.GetRequiredService<ProfileMedia>();
        var openApiFile = Path.Combine(AppContext.BaseDirectory, "docs", "api", "openapi.json");
        app.MapGet("/", () => Results.LocalRedirect("/operator.html")).ExcludeFromDescription();
        app.MapGet("/cabinet", () => Results.LocalRedirect("/operator.html")).ExcludeFromDescription();
        // Only a GET to the exact swagger path, in any letter case, is answered here. The
        // generated document is merged with the static openapi.json, which is read on every
        // request, so a missing file fails this request.
        app.Use(async (HttpContext context, Func<Task> next) => {
            if (!HttpMethods.IsGet(context.Request.Method) || !context.Request.Path.Equals("/swagger/v1/swagger.json", StringComparison.OrdinalIgnoreCase)) {
                await next();
                return;
            }
            var swagger = context.RequestServices.GetRequiredService<Swashbuckle.AspNetCore.Swagger.ISwaggerProvider>();
            var document = swagger.GetSwagger("v1");
            using var output = new StringWriter();
            new Microsoft.OpenApi.OpenApiJsonWriter(output).SerializeAsV3(document);
            output.Flush();
            var legacyJson = await File.ReadAllTextAsync(openApiFile, context.RequestAborted);
            var merged = LegacyApiOpenApiMerger.Merge(output.ToString(), legacyJson);
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(merged, context.RequestAborted);
        });
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions {OnPrepareResponse = c => {
            // Entry pages are sent without caching so the browser loads the current page rather
            // than a stored copy.
            if (string.Equals(c.Context.Request.Path.Value, "/", StringComparison.Ordinal) || c.File.Name is "index.html" or "operator.html" or "cabinet.html" or "admin.html" or "work-standalone.html") {
                c.Context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
                c.Context.Response.Headers.Pragma = "no-cache";
                c.Context.Response.Headers.Expires = "0";
            }
        }});
        app.MapGet("/api/program-info", async (ProgramUpdateClient updateClient, ILoggerFactory loggerFactory, CancellationToken cancellationToken) => {
            const string repositoryUrl = "https://code.example/brilelor";
            var version = BrilelorBuildInfo.Version;
            try {
                var latest = await updateClient.GetLatestReleaseAsync(cancellationToken);
                return Results.Ok(new {
                    name = "Brilelor", version, repositoryUrl,
                    latestVersion = latest.VersionText, updateUrl = latest.PageUrl
                });
            } catch (Exception exception) {
                // A lookup failure is logged and the basic program info is still returned, with an
                // error text in place of the latest version.
                loggerFactory.CreateLogger("Brilelor.ProgramInfo").LogWarning(exception, "Latest release lookup failed.");
                return Results.Ok(new {
                    name = "Brilelor", version, repositoryUrl,
                    updateError = "Не вдалося перевірити оновлення."
                });
            }
        });
        app.MapGet("/api/client/state", async (SubscriptionActivationStateStore activationState, AutomaticQueryOnlySyncService automaticSync, ProgramUpdateClient updateClient, ProfileMedia profileMedia, CancellationToken cancellationToken) => {
            // The first state request starts automatic sync; later calls are expected to leave a
            // running sync as it is.
            automaticSync.EnsureStarted();
            var expectedEmail = localAccountExecutionContext.Current?.Email ?? activationState.GetExpectedEmail();
            var activation = activationState.Get();
            // Without a known email no activation link is returned. The URL falls back to the
            // product space when activation has no verification URL.
            var activationLink = expectedEmail is null ? null : new { url = activation.VerificationUrl ?? activationState.GetProductSpaceUrl(), expectedEmail = MaskEmail(expectedEmail) };
            try {
                var latest = await updateClient.GetLatestReleaseAsync(cancellationToken);
                // On Arm64 an update is reported whenever the latest release has an Arm installer,
                // without comparing versions. Elsewhere the version texts are compared.
                var updateAvailable = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? latest.Windows.ArmInstaller is not null
                    : LocalUpdateSecurity.IsNewer(latest.VersionText, BrilelorBuildInfo.Version);
                return Results.Ok(new { product = new { name = "Brilelor", version = BrilelorBuildInfo.Version }, update = new { status = updateAvailable ? "updateAvailable" : "upToDate", latestVersion = latest.VersionText }, activation = activationLink });
            } catch (Exception exception) {
                // A failed release lookup still returns 200 with status updateCheckFailed, so the
                // page can render the rest of the state.
                app.Logger.LogWarning(exception, "Latest release lookup failed.");
                return Results.Ok(new { product = new { name = "Brilelor", version = BrilelorBuildInfo.Version }, update = new { status = "updateCheckFailed" }, activation = activationLink });
            }
        });
        app.MapGet("/api/me", () => Results.Ok());
        ApiEndpoints.MapFiscalEndpoints(app, "/api", () => localOwnerIdentityId(), fiscalService);
        ApiCompatibilityEndpoints.MapApiEndpoints(app, "/api", profileMedia);
        CashierEndpoints.Map(app, "/api", () => localOwnerIdentityId(), localDataStore, cashierSessions);
            app.MapGet("/api/companies", () => Results.Ok(localDataStore.ListCompanies(localOwnerIdentityId())));
            app.MapPost("/api/companies/import/uapki", async (HttpContext context, EncryptedCertificateStore certificateStore, BrilelorLicenseAccountStore licenseAccounts, CashierSessionManager cashierSessions, UapkiCertificateInspector certificateInspector, FiscalService fiscalService, ILoggerFactory loggerFactory, CancellationToken cancellationToken) => {
                // The origin check comes before the form is read, so a rejected page never has its
                // key file or password parsed.
                if (!LocalRequestOriginValidator.IsAllowed(context.Request, port))
                    return Results.Problem(statusCode: 403, title: $"Імпорт дозволений лише з локальної сторінки Brilelor: http://127.0.0.1:{port} або http://localhost:{port}.");
                var requestSizeFeature = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
                // The limit can only be changed while the feature is writable, which stops being
                // true once the body has started to be read.
                if (requestSizeFeature is {IsReadOnly: false}) requestSizeFeature.MaxRequestBodySize = 8 * 1024 * 1024;
                // A declared oversize body is rejected before the form is read. Without a
                // Content-Length the comparison is false, and the size limit set above still
                // applies while reading.
                if (context.Request.HasFormContentType && context.Request.ContentLength > 8 * 1024 * 1024)
                    return Results.BadRequest(new {message = "Файл КЕП не відповідає допустимому розміру."});
                var form = await context.Request.ReadFormAsync(cancellationToken);
                var keyFile = form.Files.GetFile("privatePart") ?? form.Files.GetFile("file");
                var certificateFile = form.Files.GetFile("certificate");
                var password = form["password"].ToString();
                // The 8 MiB (8,388,608 bytes) cap applies to each file and to their sum. For
                // example, a 6 MiB key plus a 3 MiB certificate is rejected although each is under
                // the limit. An empty password is also refused.
                if (keyFile is null || keyFile.Length <= 0 || keyFile.Length > 8 * 1024 * 1024 || (certificateFile is not null && (certificateFile.Length <= 0 || certificateFile.Length > 8 * 1024 * 1024)) || keyFile.Length + (certificateFile?.Length ?? 0) > 8 * 1024 * 1024 || string.IsNullOrEmpty(password))
                    return Results.BadRequest(new {message = "Вкажіть файл ключа UAPKI, пароль та, за потреби, сертифікат КЕП; загальний розмір не має перевищувати 8 МБ."});
                var container = new byte[keyFile.Length];
                var certificate = certificateFile is null ? null : new byte[certificateFile.Length];
                byte[]? resolvedCertificate = null;
                // ReadExactlyAsync throws if the upload stream ends before the declared Length, so
                // the buffer is never partly filled.
                await using (var input = keyFile.OpenReadStream()) await input.ReadExactlyAsync(container, cancellationToken);
                if (certificate is not null) {await using var input = certificateFile!.OpenReadStream(); await input.ReadExactlyAsync(certificate, cancellationToken);}
                try {
                    var identity = await certificateInspector.InspectKeyContainerAsync(container, password, certificate, cancellationToken);
                    resolvedCertificate = identity.Certificate;
                    var encryptedFileName = certificateStore.Save(container, password, resolvedCertificate, identity.KeyId);
                try {
                        var ownerId = localOwnerIdentityId();
                        // Throwing here still reaches the inner catch, which deletes the saved
                        // file. The exception is not mapped by the outer catches.
                        var ownerEmail = localAccountExecutionContext.Current?.Email ?? throw new InvalidOperationException("The verified account email is unavailable.");
                        var legacyClaim = localDataStore.ClaimLegacyCompanyWithCertificate(ownerId, identity.TaxId, identity.CertificateSerialNumber, encryptedFileName, identity.CertificateExpiresAt, identity.IssuerCommonName, identity.HolderName);
                        if (legacyClaim is not null) {
                            // A legacy claim may leave the company's existing certificate in
                            // place; the file saved above is then unreferenced and is removed
                            // here. The name is cleared either way, so the catch below cannot
                            // delete a file the claim kept.
                            if (!legacyClaim.CertificateAdded) certificateStore.Delete(encryptedFileName);
                            encryptedFileName = null;
                            licenseAccounts.EnsureCompanyEmail(legacyClaim.Company.Id, ownerEmail, true);
                            cashierSessions.RevokeCompanySessions(legacyClaim.Company.Id);
                            var companyRefresh = await RefreshRegistrarsAfterImportAsync(ownerId, legacyClaim.Company.Id);
                            return Results.Ok(new {company = legacyClaim.Company, imported = true, registrarRefresh = companyRefresh.RefreshResult, registrarRefreshMessage = companyRefresh.ErrorMessage});
                        }
                        // Clearing the name right after the row is added hands ownership of the
                        // encrypted file to the company record. From here on the outer catch no
                        // longer deletes it, even if the email or registrar step below throws.
                        var company = localDataStore.AddCompanyWithCertificate(ownerId, identity.TaxId, identity.LegalName, identity.CertificateSerialNumber, encryptedFileName, identity.CertificateExpiresAt, identity.IssuerCommonName, identity.HolderName); encryptedFileName = null;
                        licenseAccounts.EnsureCompanyEmail(company.Id, ownerEmail, false);
                        var registrarImport = await RefreshRegistrarsAfterImportAsync(ownerId, company.Id);
                        return Results.Created($"/api/companies/{company.Id}", new {company, imported = false, registrarRefresh = registrarImport.RefreshResult, registrarRefreshMessage = registrarImport.ErrorMessage});
                        async Task<(RegistrarRefreshResult? RefreshResult, string? ErrorMessage)> RefreshRegistrarsAfterImportAsync(string ownerId, string companyId) {
                            try { return (await fiscalService.RefreshRegistrarsAfterImportAsync(ownerId, companyId, cancellationToken), null); }
                            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
                                loggerFactory.CreateLogger("Brilelor.Companies").LogWarning(ex, "Automatic DPS register refresh failed after importing company {CompanyId}.", companyId);
                                var registrarErrorMessage = ex switch {
                                    DpsRejectedException rejected when !string.IsNullOrWhiteSpace(rejected.ErrorCode) => $"{rejected.ErrorCode}: {rejected.Message}",
                                    DpsTransportException transport => $"{transport.Message} Спроб: 3.",
                                    UapkiUnavailableException => "UAPKI native runtime не встановлено.",
                                    DpsRejectedException or FiscalRequestException or IssuerDiscoveryException or InvalidDataException => ex.Message,
                                    _ => "Не вдалося отримати фіскальні номери з ДПС."
                                };
                                return (null, BrilelorBuildInfo.WithVersion(registrarErrorMessage));
                            }
                        }
                    } catch {
                        // Runs for any failure between saving the file and handing it to a company
                        // row, so no encrypted container is left on disk without a record. The
                        // rethrow lets the outer catches map the error to a response.
                        if (encryptedFileName is not null) certificateStore.Delete(encryptedFileName);
                        throw;
                    }
                } catch (UapkiUnavailableException) {
                    return Results.Problem(statusCode: 503, title: "UAPKI native runtime не встановлено.");
                } catch (IssuerDiscoveryException ex) {
                    return Results.Problem(ex.Message, statusCode: 503, title: "Не вдалося отримати сертифікат у КНЕДП.");
                } catch (UapkiException) {
                    // The .zs2 hint is added only when the file extension matches, ignoring case.
                    var hint = string.Equals(Path.GetExtension(keyFile.FileName), ".zs2", StringComparison.OrdinalIgnoreCase) ? " UAPKI може не підтримувати внутрішній формат цього .zs2; за потреби скористайтеся конвертером, наданим вашим КНЕДП, до IIT key-6.dat." : string.Empty;
                    return Results.BadRequest(new {message = "UAPKI не змогла відкрити файл ключа. Перевірте пароль і внутрішній формат контейнера; саме розширення файла не гарантує сумісність." + hint});
                } catch (InvalidDataException ex) { return Results.BadRequest(new {message = BrilelorBuildInfo.WithVersion(ex.Message)}); } catch (LegacyCompanyOwnershipConflictException) { return Results.Conflict(new {message = "Компанію з таким ІПН уже додано до цього облікового запису."}); } catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067 && ex.Message.Contains("companies.owner_identity_id, companies.tax_id", StringComparison.Ordinal)) {
                    return Results.Conflict(new {message = "Компанія з таким ІПН уже додана."});
                } finally {
                    // The finally runs on every return and exception path, so key, certificate and
                    // resolved certificate bytes are wiped before the handler exits.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(container);
                    if (certificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(certificate);
                    if (resolvedCertificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(resolvedCertificate);
                }
            });
            // certificateId is not in the route template, so minimal APIs bind it from the query
            // string. A request without it is rejected with 400 before the handler runs.
            app.MapPost("/api/companies/{companyId}/certificate/replacement", async (string companyId, string certificateId, HttpContext context, LocalDataStore store, EncryptedCertificateStore certificateStore, UapkiCertificateInspector certificateInspector, FiscalService fiscalService, CashierSessionManager cashierSessions, ILoggerFactory loggerFactory, CancellationToken cancellationToken) => {
                if (!LocalRequestOriginValidator.IsAllowed(context.Request, port))
                    return Results.Problem(statusCode: 403, title: $"Заміна КЕП дозволена лише з локальної сторінки Brilelor: http://127.0.0.1:{port} або http://localhost:{port}.");
                if (context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>() is {IsReadOnly: false} size) size.MaxRequestBodySize = 8 * 1024 * 1024;
                if (context.Request.HasFormContentType && context.Request.ContentLength > 8 * 1024 * 1024)
                    return Results.BadRequest(new {message = "Файл КЕП не відповідає допустимому розміру."});
                var form = await context.Request.ReadFormAsync(cancellationToken);
                var keyFile = form.Files.GetFile("privatePart") ?? form.Files.GetFile("file");
                var certificateFile = form.Files.GetFile("certificate");
                var password = form["password"].ToString();
                if (keyFile is null || keyFile.Length <= 0 || keyFile.Length > 8 * 1024 * 1024 || (certificateFile is not null && (certificateFile.Length <= 0 || certificateFile.Length > 8 * 1024 * 1024)) || keyFile.Length + (certificateFile?.Length ?? 0) > 8 * 1024 * 1024 || string.IsNullOrEmpty(password))
                    return Results.BadRequest(new {message = "Вкажіть файл ключа UAPKI, пароль та, за потреби, сертифікат КЕП; загальний розмір не має перевищувати 8 МБ."});
                var container = new byte[keyFile.Length];
                var certificate = certificateFile is null ? null : new byte[certificateFile.Length];
                byte[]? resolvedCertificate = null, encryptedCertificate = null;
                using (var input = keyFile.OpenReadStream()) await input.ReadExactlyAsync(container, cancellationToken);
                if (certificate is not null) {using var input = certificateFile!.OpenReadStream(); await input.ReadExactlyAsync(certificate, cancellationToken);}
                try {
                    var identity = await certificateInspector.InspectKeyContainerAsync(container, password, certificate, cancellationToken);
                    resolvedCertificate = identity.Certificate;
                    encryptedCertificate = certificateStore.Protect(resolvedCertificate, identity.KeyId);
                    // The callback captures the submitted password, so stored archives are
                    // re-encrypted with the same password that opened the new container.
                    var validation = await store.ValidateCertificateReplacementAsync(localOwnerIdentityId(), companyId, identity.KeyId, password, identity.TaxId, encryptedCertificate, certificateStore.ReadProtectedPayload, (ciphertext, archiveId, cancellation) => store.ReEncryptArchiveAsync(ciphertext, archiveId, password, certificateStore.Unprotect, certificateStore.Protect, cancellation), cancellationToken);
                    if (validation.Succeeded) {
                        var replacement = store.ReplaceCertificateFile(localOwnerIdentityId(), companyId, certificateId, identity.KeyId, password, identity.TaxId, encryptedCertificate, identity.CertificateSerialNumber, identity.CertificateExpiresAt, identity.IssuerCommonName, identity.HolderName, certificateStore.Delete);
                        switch (replacement.Status) {
                            case CertificateReplacementStatus.Replaced:
                    // Nulling the buffer means the finally does not zero it on the Replaced path,
                    // the only path where the store has accepted it.
                    cashierSessions.RevokeCompanyUserSessions(companyId, identity.KeyId); encryptedCertificate = null;
                                // The replacement is already committed, so failing to remove the
                                // old file is only logged and the request still succeeds.
                                if (replacement.FileName is not null) try { certificateStore.Delete(replacement.FileName); } catch (Exception deletionException) { loggerFactory.CreateLogger("Brilelor.CertificateReplacement").LogError(deletionException, "Could not delete replaced certificate file {FileName} for company {CompanyId}.", replacement.FileName, companyId); }
                                return Results.Ok(new {certificate = new {replacement.Id, identity.TaxId, identity.CertificateSerialNumber, identity.CertificateExpiresAt, identity.HolderName, identity.IssuerCommonName}});
                            case CertificateReplacementStatus.NotFound:
                    return Results.NotFound();
                            case CertificateReplacementStatus.Invalid:
                    return Results.BadRequest(new {code = "INVALID_CERTIFICATE", message = "Файл не є чинним КЕП; ДПС назвала неправильний статус."});
                            default:
                                // Any status not handled above is reported as 503 when stored
                                // containers still need verification. Otherwise it is a 409
                                // telling the user queued items still use the certificate.
                                if (store.IsCertificateVerificationRequired(localOwnerIdentityId(), companyId))
                    return Results.Problem(statusCode: 503, title: "Не вдалося перевірити збережені контейнери.");
                                return Results.Conflict(new {code = "CERTIFICATE_STILL_USED", message = "Накладна або внесок лишилися в черзі. Спочатку синхронізуйте або повторіть їх."});
                        }
                    } if (validation.State == CertificateReplacementState.StoredKeyValueChanged) return Results.Conflict(new {code = "STORED_KEY_VALUE_CHANGED", message = validation.Message});
                    if (validation.State == CertificateReplacementState.Invalid) return Results.BadRequest(new {code = "INVALID_CERTIFICATE", message = "Файл не є чинним КЕП; ДПС назвала неправильний статус."});
                    if (validation.State == CertificateReplacementState.TaxIdMismatch) return Results.Conflict(new {code = "TAX_ID_MISMATCH", message = "ІПН у КЕП не збігається з компанією; до фіскалізації додайте окрему компанію."});
                    return Results.Problem(statusCode: 503, title: "Не вдалося перевірити збережені контейнери.");
                } catch (UapkiUnavailableException) {
                    return Results.Problem(statusCode: 503, title: "UAPKI native runtime не встановлено.");
                } catch (IssuerDiscoveryException ex) {
                    return Results.Problem(ex.Message, statusCode: 503, title: "Не вдалося отримати сертифікат у КНЕДП.");
                } catch (DpsRejectedException ex) {
                    return Results.BadRequest(new {code = ex.ErrorCode, message = ex.Message});
                } catch (DpsTransportException) {
                    return Results.Problem(statusCode: 503, title: "Не вдалося перевірити КЕП у ДПС. Спроба не була виконана як успішна повторна реєстрація.");
                } catch (UapkiException) {
                    var hint = string.Equals(Path.GetExtension(keyFile.FileName), ".zs2", StringComparison.OrdinalIgnoreCase) ? " UAPKI може не підтримувати внутрішній формат цього .zs2; за потреби скористайтеся конвертером, наданим вашим КНЕДП, до IIT key-6.dat." : string.Empty;
                    return Results.BadRequest(new {message = "UAPKI не змогла відкрити файл ключа. Перевірте пароль і внутрішній формат контейнера; саме розширення файла не гарантує сумісність." + hint});
                } catch (InvalidDataException ex) {
                    return Results.BadRequest(new {message = BrilelorBuildInfo.WithVersion(ex.Message)});
    } finally {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(container); if (certificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(certificate);
                    if (resolvedCertificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(resolvedCertificate); if (encryptedCertificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(encryptedCertificate);}
            });
            // The record is removed first; the file is deleted only after the store reports
            // success and returns its name.
            app.MapDelete("/api/companies/{companyId}/certificates/{certificateId}", (string companyId, string certificateId, HttpContext context, LocalDataStore store, EncryptedCertificateStore certificateStore, ILoggerFactory loggerFactory) => {
                if (!LocalRequestOriginValidator.IsAllowed(context.Request, port))
                    return Results.Problem(statusCode: 403, title: "Видалення КЕП дозволено лише з локальної сторінки Brilelor.");
                var result = store.DeleteCompanyCertificate(localOwnerIdentityId(), companyId, certificateId);
                switch (result.Status) {
                    case CertificateDeletionStatus.NotFound:
                        return Results.NotFound();
                    case CertificateDeletionStatus.InUse:
                        return Results.Conflict(new {code = "CERTIFICATE_IN_USE", message = "Сертифікат закріплений за користувачем. Спершу призначте користувачам інший сертифікат."});
                    // The only remaining certificate of a company cannot be deleted, so a company
                    // always keeps at least one.
                    case CertificateDeletionStatus.LastCertificate:
                        return Results.Conflict(new {code = "LAST_CERTIFICATE", message = "Не можна видалити єдиний сертифікат компанії."});
                }
                // FileName is null when the deleted record had no file on disk. A failed file
                // delete is only logged, because the record is already gone.
                if (result.FileName is not null) {
                    try {certificateStore.Delete(result.FileName);} catch (Exception exception) {loggerFactory.CreateLogger("Brilelor.CertificateDeletion").LogError(exception, "Could not delete certificate file {FileName} for company {CompanyId}.", result.FileName, companyId);}
                }
                return Results.NoContent();
            });
        app.Run();
    }

    private static string MaskEmail(string email) {
        var at = email.IndexOf('@', StringComparison.Ordinal);
        if (at <= 1) return email;
        return email[..Math.Min(2, at)] + "***" + email[at..];
    }
}
public sealed record HistoryPeriodRequest(DateTimeOffset? From, DateTimeOffset? To);
public sealed record OperatorCashRequest(decimal Amount, bool CashIn);
