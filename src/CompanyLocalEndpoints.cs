using System.Security.Cryptography;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Company cabinet endpoint bodies shared by the routes of Program.cs and the routes of
/// the other Program files that do the same job under another path.
/// </summary>
internal static class CompanyLocalEndpoints
{
    public static IResult GetBrilelorToken(string companyId, HttpContext context, LocalDataStore store, EncryptedBrilelorTokenStore tokens, bool checkOrigin)
    {
        context.Response.Headers["Cache-Control"] = "no-store";
        if (checkOrigin && !LocalRequestOriginValidator.IsAllowed(context.Request, LocalApi.Port))
            return Results.Json(new { error = "Керування токеном Brilelor дозволено лише з локальної сторінки Brilelor.", code = "INVALID_REQUEST_ORIGIN" }, statusCode: StatusCodes.Status403Forbidden);
        if (!store.CompanyBelongsTo(LocalApi.OwnerIdentityId(), companyId)) return Results.NotFound();
        var summary = store.GetBrilelorOutboxSummary(companyId);
        var connected = tokens.HasToken(companyId);
        return Results.Ok(new { connected, token = connected ? tokens.Load(companyId) : null,
            queuePending = summary.Pending, queueNeedsAttention = summary.NeedsAttention,
            lastError = summary.LastError });
    }

    public static IResult SaveBrilelorToken(string companyId, BrilelorTokenSaveRequest request, HttpContext context, LocalDataStore store, EncryptedBrilelorTokenStore tokens)
    {
        if (!LocalRequestOriginValidator.IsAllowed(context.Request, LocalApi.Port))
            return Results.Json(new { error = "Керування токеном Brilelor дозволено лише з локальної сторінки Brilelor.", code = "INVALID_REQUEST_ORIGIN" }, statusCode: StatusCodes.Status403Forbidden);
        if (!store.CompanyBelongsTo(LocalApi.OwnerIdentityId(), companyId)) return Results.NotFound();
        try
        {
            tokens.Save(companyId, request.Token ?? string.Empty);
            store.RequeueOutboxForCompany(companyId);
            return Results.NoContent();
        }
        catch (ArgumentException error) { return Results.BadRequest(new { error = error.Message }); }
    }

    public static IResult DeleteBrilelorToken(string companyId, HttpContext context, LocalDataStore store, EncryptedBrilelorTokenStore tokens)
    {
        if (!LocalRequestOriginValidator.IsAllowed(context.Request, LocalApi.Port))
            return Results.Json(new { error = "Керування токеном Brilelor дозволено лише з локальної сторінки Brilelor.", code = "INVALID_REQUEST_ORIGIN" }, statusCode: StatusCodes.Status403Forbidden);
        if (!store.CompanyBelongsTo(LocalApi.OwnerIdentityId(), companyId)) return Results.NotFound();
        tokens.Delete(companyId);
        return Results.NoContent();
    }

    public static IResult GetLicenseEmail(string companyId, HttpContext context, LocalDataStore store, BrilelorLicenseAccountStore accountStore)
    {
        if (!store.CompanyBelongsTo(LocalApi.OwnerIdentityId(), companyId)) return Results.NotFound();
        context.Response.Headers.CacheControl = "no-store";
        return Results.Ok(new { email = accountStore.GetCompanyEmail(companyId) });
    }

    public static IResult ClearLicenseEmail(string companyId, HttpContext context, LocalDataStore store, BrilelorLicenseAccountStore accountStore)
    {
        if (!LocalRequestOriginValidator.IsAllowed(context.Request, LocalApi.Port))
            return Results.Json(new { error = "Зміна email ліцензії дозволена лише з локальної сторінки Brilelor.", code = "INVALID_REQUEST_ORIGIN" }, statusCode: StatusCodes.Status403Forbidden);
        var ownerIdentityId = LocalApi.OwnerIdentityId();
        if (!store.CompanyBelongsTo(ownerIdentityId, companyId)) return Results.NotFound();
        var summary = store.GetBrilelorOutboxSummary(companyId);
        if (summary.Pending != 0 || summary.NeedsAttention != 0)
            return Results.Conflict(new { error = "Спочатку дочекайтеся відправлення або розв’яжіть помилки черги звітів; email ліцензії ще не змінено." });
        var currentEmail = LocalApi.AccountContext.Current?.Email;
        if (string.IsNullOrWhiteSpace(currentEmail))
            return Results.Problem(statusCode: StatusCodes.Status401Unauthorized, title: "Не вдалося визначити підтверджений email сеансу.");
        accountStore.SaveCompanyEmail(companyId, currentEmail);
        store.ClearLicenseTickets(companyId);
        context.Response.Headers.CacheControl = "no-store";
        return Results.NoContent();
    }

    public static IResult SaveAutomaticCashWithdrawal(string companyId, AutomaticCashWithdrawalSaveRequest request)
    {
        return LocalApi.Store.SetAutomaticCashWithdrawal(LocalApi.OwnerIdentityId(), companyId, request.Enabled)
            ? Results.NoContent()
            : Results.NotFound();
    }

    public static IResult SaveIgnoreOfflineChainLimit(string companyId, IgnoreOfflineChainLimitSaveRequest request)
    {
        return LocalApi.Store.SetIgnoreOfflineChainLimit(LocalApi.OwnerIdentityId(), companyId, request.Enabled)
            ? Results.NoContent()
            : Results.NotFound();
    }

    public static IResult GetCertificateHolder(string companyId, string certificateId, CashierCertificateHolderReader holders)
    {
        try
        {
            var holder = holders.Read(LocalApi.OwnerIdentityId(), companyId, certificateId);
            return holder is null
                ? Results.NotFound()
                : Results.Ok(new { fullName = holder.FullName, login = holder.SuggestedLogin });
        }
        catch (UapkiUnavailableException)
        {
            return Results.Problem(title: BrilelorBuildInfo.WithVersion("UAPKI native runtime не встановлено."), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (Exception exception) when (exception is UapkiException or InvalidDataException or CryptographicException)
        {
            return Results.BadRequest(new { error = "Не вдалося прочитати ПІБ із сертифіката: " + exception.Message });
        }
    }

    public static IResult SaveUser(string companyId, string? userId, CashierUserSaveRequest request, CashierSessionManager sessions, CashierCertificateHolderReader holders)
    {
        // The length check applies to the trimmed username, matching the trimmed value that
        // SaveCashier stores.
        if (string.IsNullOrWhiteSpace(request.Username) || request.Username.Trim().Length is < 3 or > 50)
            return Results.BadRequest(new { error = "Логін має містити від 3 до 50 символів." });
        if (userId is null)
        {
            // Creating a cashier requires a password, and it is checked untrimmed. For example, a
            // password of 7 characters followed by a space passes, because its length is 8.
            if (string.IsNullOrEmpty(request.Password) || request.Password.Length is < 8 or > 256)
                return Results.BadRequest(new { error = "Пароль має містити від 8 до 256 символів." });
        }
        // On update an empty or null password skips the length check, which lets an edit leave
        // the stored password as it is.
        else if (!string.IsNullOrEmpty(request.Password) && request.Password.Length is < 8 or > 256)
            return Results.BadRequest(new { error = "Новий пароль має містити від 8 до 256 символів." });
        return SaveCashierUser(request, companyId, userId, sessions, holders);
    }

    public static async Task<IResult> RefreshRegistersAsync(string companyId, LocalDataStore store, FiscalService fiscalService, CashierExecutionContext cashierContext, CancellationToken cancellationToken)
    {
        if (!store.CompanyBelongsTo(LocalApi.OwnerIdentityId(), companyId))
            return Results.NotFound();
        var failures = new List<string>();
        var registersRefreshed = 0;
        // Cashiers are grouped by register, and the first login of each group is used. Each
        // register is then queried once, under that one cashier's certificate, even when
        // several cashiers share it.
        foreach (var cashier in store.GetCompanyCashierLoginRecords(LocalApi.OwnerIdentityId(), companyId)
            .GroupBy(user => user.FiscalRegisterId)
            .Select(group => group.First()))
        {
            try
            {
                // The using block ends before the counter is incremented, so a null state
                // skips the increment through the continue inside the block while the scope is
                // still disposed correctly.
                using (cashierContext.Use(cashier))
                {
                    var state = await fiscalService.GetStateAsync(companyId, cashier.FiscalNumber, cancellationToken);
                    if (state is null)
                    {
                        failures.Add(BrilelorBuildInfo.WithVersion($"{cashier.Username}: ДПС не повернула стан зміни."));
                        continue;
                    }
                }
                registersRefreshed++;
            }
            catch (DpsTransportException exception)
            {
                failures.Add(BrilelorBuildInfo.WithVersion($"{cashier.Username}: {exception.Message}"));
            }
            catch (DpsRejectedException exception)
            {
                failures.Add(BrilelorBuildInfo.WithVersion($"{cashier.Username}: {exception.Message}"));
            }
            catch (FiscalRequestException exception)
            {
                failures.Add(BrilelorBuildInfo.WithVersion($"{cashier.Username}: {exception.Message}"));
            }
            catch (UapkiUnavailableException exception)
            {
                failures.Add(BrilelorBuildInfo.WithVersion($"{cashier.Username}: {exception.Message}"));
            }
            catch (IssuerDiscoveryException exception)
            {
                failures.Add(BrilelorBuildInfo.WithVersion($"{cashier.Username}: {exception.Message}"));
            }
            catch (UapkiException exception)
            {
                failures.Add(BrilelorBuildInfo.WithVersion($"{cashier.Username}: {exception.Message}"));
            }
        }
        return Results.Ok(new { registersRefreshed, failed = failures });
    }

    public static IResult SaveRegisterActive(string companyId, string fiscalNumber, RegisterActiveRequest request)
    {
        // A register closed at the tax authority cannot be reactivated locally. An unmapped
        // enum value throws instead of returning a default response.
        return LocalApi.Store.SetCompanyRegisterActive(LocalApi.OwnerIdentityId(), companyId, fiscalNumber, request.Active) switch
        {
            RegisterActivationResult.Updated => Results.NoContent(),
            RegisterActivationResult.NotFound => Results.NotFound(),
            RegisterActivationResult.Closed => Results.Conflict(new { error = "Закритий у ДПС ПРРО не можна активувати." }),
            _ => throw new InvalidOperationException("Unknown register activation result."),
        };
    }

    public static async Task<IResult> CompleteRegistrationAsync(string companyId, FiscalService fiscalService, CancellationToken cancellationToken)
    {
        try
        {
            var result = await fiscalService.RefreshRegistrarsAsync(LocalApi.OwnerIdentityId(), companyId, cancellationToken);
            // A null result means there was nothing to report, and it maps to 204.
            return result is null ? Results.NoContent() : Results.Ok(result);
        }
        catch (FiscalRequestException exception)
        {
            return Results.Problem(title: BrilelorBuildInfo.WithVersion(exception.Message), statusCode: exception.StatusCode);
        }
        catch (DpsTransportException exception)
        {
            return Results.Problem(BrilelorBuildInfo.WithVersion(exception.Message), statusCode: StatusCodes.Status503ServiceUnavailable, title: "Фіскальний сервер недоступний");
        }
        catch (DpsRejectedException exception)
        {
            // The server error code is put in front of the message only when it is present.
            return Results.Problem(BrilelorBuildInfo.WithVersion(string.IsNullOrWhiteSpace(exception.ErrorCode) ? exception.Message : exception.ErrorCode + ": " + exception.Message), statusCode: exception.StatusCode, title: "Фіскальний сервер відхилив запит");
        }
        catch (UapkiUnavailableException)
        {
            return Results.Problem(title: BrilelorBuildInfo.WithVersion("UAPKI native runtime не встановлено."), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (IssuerDiscoveryException exception)
        {
            return Results.Problem(BrilelorBuildInfo.WithVersion(exception.Message), statusCode: StatusCodes.Status503ServiceUnavailable, title: "Не вдалося отримати сертифікат у КНЕДП.");
        }
        catch (UapkiException exception)
        {
            return Results.Problem(BrilelorBuildInfo.WithVersion(exception.Message), statusCode: StatusCodes.Status400BadRequest, title: "Не вдалося засвідчити запит КЕП.");
        }
        catch (InvalidDataException exception)
        {
            return Results.BadRequest(new { error = BrilelorBuildInfo.WithVersion(exception.Message) });
        }
    }

    public static async Task<IResult> AddCompanyFromKeyAsync(HttpContext context, EncryptedCertificateStore certificateStore, BrilelorLicenseAccountStore licenseAccounts, CashierSessionManager cashierSessions, UapkiCertificateInspector certificateInspector, FiscalService fiscalService, ILoggerFactory loggerFactory, CancellationToken cancellationToken)
    {
        // The origin check comes before the form is read, so a rejected page never has its
        // key file or password parsed.
        if (!LocalRequestOriginValidator.IsAllowed(context.Request, LocalApi.Port))
            return Results.Problem(statusCode: StatusCodes.Status403Forbidden, title: $"Імпорт дозволений лише з локальної сторінки Brilelor: http://127.0.0.1:{LocalApi.Port} або http://localhost:{LocalApi.Port}.");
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
                var ownerId = LocalApi.OwnerIdentityId();
                // Throwing here still reaches the inner catch, which deletes the saved
                // file. The exception is not mapped by the outer catches.
                var ownerEmail = LocalApi.AccountContext.Current?.Email ?? throw new InvalidOperationException("The verified account email is unavailable.");
                var legacyClaim = LocalApi.Store.ClaimLegacyCompanyWithCertificate(ownerId, identity.TaxId, identity.CertificateSerialNumber, encryptedFileName, identity.CertificateExpiresAt, identity.IssuerCommonName, identity.HolderName);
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
                var company = LocalApi.Store.AddCompanyWithCertificate(ownerId, identity.TaxId, identity.LegalName, identity.CertificateSerialNumber, encryptedFileName, identity.CertificateExpiresAt, identity.IssuerCommonName, identity.HolderName); encryptedFileName = null;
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
            return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "UAPKI native runtime не встановлено.");
        } catch (IssuerDiscoveryException ex) {
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status503ServiceUnavailable, title: "Не вдалося отримати сертифікат у КНЕДП.");
        } catch (UapkiException) {
            // The .zs2 hint is added only when the file extension matches, ignoring case.
            var hint = string.Equals(Path.GetExtension(keyFile.FileName), ".zs2", StringComparison.OrdinalIgnoreCase) ? " UAPKI може не підтримувати внутрішній формат цього .zs2; за потреби скористайтеся конвертером, наданим вашим КНЕДП, до IIT key-6.dat." : string.Empty;
            return Results.BadRequest(new {message = "UAPKI не змогла відкрити файл ключа. Перевірте пароль і внутрішній формат контейнера; саме розширення файла не гарантує сумісність." + hint});
        } catch (InvalidDataException ex) { return Results.BadRequest(new {message = BrilelorBuildInfo.WithVersion(ex.Message)}); } catch (LegacyCompanyOwnershipConflictException) { return Results.Conflict(new {message = "Компанію з таким ІПН уже додано до цього облікового запису."}); } catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteExtendedErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT_UNIQUE && ex.Message.Contains("companies.owner_identity_id, companies.tax_id", StringComparison.Ordinal)) {
            return Results.Conflict(new {message = "Компанія з таким ІПН уже додана."});
        } finally {
            // The finally runs on every return and exception path, so key, certificate and
            // resolved certificate bytes are wiped before the handler exits.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(container);
            if (certificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(certificate);
            if (resolvedCertificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(resolvedCertificate);
        }
    }

    // certificateId is the route value of the certificate being replaced; the new key must
    // reach every active register that uses it before anything is changed.
    public static async Task<IResult> ReplaceCertificateAsync(string companyId, string certificateId, HttpContext context, LocalDataStore store, EncryptedCertificateStore certificateStore, UapkiCertificateInspector certificateInspector, FiscalService fiscalService, CashierSessionManager cashierSessions, ILoggerFactory loggerFactory, CancellationToken cancellationToken)
    {
        if (!LocalRequestOriginValidator.IsAllowed(context.Request, LocalApi.Port))
            return Results.Problem(statusCode: StatusCodes.Status403Forbidden, title: $"Заміна КЕП дозволена лише з локальної сторінки Brilelor: http://127.0.0.1:{LocalApi.Port} або http://localhost:{LocalApi.Port}.");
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
        byte[]? resolvedCertificate = null;
        using (var input = keyFile.OpenReadStream()) await input.ReadExactlyAsync(container, cancellationToken);
        if (certificate is not null) {using var input = certificateFile!.OpenReadStream(); await input.ReadExactlyAsync(certificate, cancellationToken);}
        try {
            var identity = await certificateInspector.InspectKeyContainerAsync(container, password, certificate, cancellationToken);
            resolvedCertificate = identity.Certificate;
            var ownerId = LocalApi.OwnerIdentityId();
            var metadata = store.GetCompanyCertificateMetadata(ownerId, companyId, certificateId);
            if (metadata is null)
                return Results.NotFound();
            var validation = await fiscalService.ValidateCertificateReplacementAsync(ownerId, companyId, certificateId, identity, container, password, cancellationToken);
            if (validation.MissingFiscalNumbers.Count > 0)
                return Results.Conflict(new {code = "REGISTERS_NOT_AVAILABLE", message = "Новий КЕП не має доступу до активних ПРРО: " + string.Join(", ", validation.MissingFiscalNumbers) + "."});
            // The new key's details are stored first: a serial number another certificate of the
            // company already has is refused before the file is touched.
            store.ReplaceCertificateMetadata(ownerId, companyId, certificateId, identity.CertificateSerialNumber, identity.CertificateExpiresAt, identity.IssuerCommonName, identity.HolderName);
            // The stored container is rewritten in place, so every record pointing at the file
            // keeps pointing at it.
            certificateStore.Update(metadata.FileName, container, password, resolvedCertificate ?? throw new InvalidDataException("UAPKI не повернула сертифікат нового КЕП."), identity.KeyId);
            // Cashiers signed in with the old key get a new session under the new one.
            cashierSessions.RevokeCompanySessions(companyId);
            return Results.Ok(new {certificate = new {Id = certificateId, identity.TaxId, identity.CertificateSerialNumber, identity.CertificateExpiresAt, identity.HolderName, identity.IssuerCommonName}});
        } catch (UapkiUnavailableException) {
            return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "UAPKI native runtime не встановлено.");
        } catch (IssuerDiscoveryException ex) {
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status503ServiceUnavailable, title: "Не вдалося отримати сертифікат у КНЕДП.");
        } catch (DpsRejectedException ex) {
            return Results.BadRequest(new {code = ex.ErrorCode, message = ex.Message});
        } catch (DpsTransportException) {
            return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "Не вдалося перевірити КЕП у ДПС. Спроба не була виконана як успішна повторна реєстрація.");
        } catch (FiscalRequestException ex) {
            return Results.Problem(statusCode: ex.StatusCode, title: BrilelorBuildInfo.WithVersion(ex.Message));
        } catch (UapkiException) {
            var hint = string.Equals(Path.GetExtension(keyFile.FileName), ".zs2", StringComparison.OrdinalIgnoreCase) ? " UAPKI може не підтримувати внутрішній формат цього .zs2; за потреби скористайтеся конвертером, наданим вашим КНЕДП, до IIT key-6.dat." : string.Empty;
            return Results.BadRequest(new {message = "UAPKI не змогла відкрити файл ключа. Перевірте пароль і внутрішній формат контейнера; саме розширення файла не гарантує сумісність." + hint});
        } catch (InvalidDataException ex) {
            return Results.BadRequest(new {message = BrilelorBuildInfo.WithVersion(ex.Message)});
        } catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteExtendedErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT_UNIQUE) {
            return Results.Conflict(new {message = "Цей ключ уже додано до компанії."});
        } finally {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(container); if (certificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(certificate);
            if (resolvedCertificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(resolvedCertificate);
        }
    }

    // An additional key of the same company: DPS must confirm it reaches the company's objects
    // before it is stored and offered for cashiers.
    public static async Task<IResult> AddCertificateAsync(string companyId, HttpContext context, LocalDataStore store, EncryptedCertificateStore certificateStore, UapkiCertificateInspector certificateInspector, FiscalService fiscalService, ILoggerFactory loggerFactory, CancellationToken cancellationToken)
    {
        if (!LocalRequestOriginValidator.IsAllowed(context.Request, LocalApi.Port))
            return Results.Problem(statusCode: StatusCodes.Status403Forbidden, title: $"Додавання КЕП дозволене лише з локальної сторінки Brilelor: http://127.0.0.1:{LocalApi.Port} або http://localhost:{LocalApi.Port}.");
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
        byte[]? resolvedCertificate = null;
        string? encryptedFileName = null;
        await using (var input = keyFile.OpenReadStream()) await input.ReadExactlyAsync(container, cancellationToken);
        if (certificate is not null) {await using var input = certificateFile!.OpenReadStream(); await input.ReadExactlyAsync(certificate, cancellationToken);}
        try {
            var identity = await certificateInspector.InspectKeyContainerAsync(container, password, certificate, cancellationToken);
            resolvedCertificate = identity.Certificate;
            var ownerId = LocalApi.OwnerIdentityId();
            await fiscalService.ValidateAdditionalCertificateAsync(ownerId, companyId, identity, container, password, cancellationToken);
            encryptedFileName = certificateStore.Save(container, password, resolvedCertificate, identity.KeyId);
            var certificateId = store.AddCompanyCertificate(ownerId, companyId, identity.CertificateSerialNumber, encryptedFileName, identity.CertificateExpiresAt, identity.IssuerCommonName, identity.HolderName);
            if (certificateId is null)
                return Results.NotFound();
            // From here the company record owns the file.
            encryptedFileName = null;
            return Results.Created($"/api/companies/{companyId}/certificates/{certificateId}", new {certificate = new {Id = certificateId, identity.TaxId, identity.CertificateSerialNumber, identity.CertificateExpiresAt, identity.HolderName, identity.IssuerCommonName}});
        } catch (UapkiUnavailableException) {
            return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "UAPKI native runtime не встановлено.");
        } catch (IssuerDiscoveryException ex) {
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status503ServiceUnavailable, title: "Не вдалося отримати сертифікат у КНЕДП.");
        } catch (DpsRejectedException ex) {
            return Results.BadRequest(new {code = ex.ErrorCode, message = ex.Message});
        } catch (DpsTransportException) {
            return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, title: "Не вдалося перевірити КЕП у ДПС.");
        } catch (FiscalRequestException ex) {
            return Results.Problem(statusCode: ex.StatusCode, title: BrilelorBuildInfo.WithVersion(ex.Message));
        } catch (UapkiException) {
            var hint = string.Equals(Path.GetExtension(keyFile.FileName), ".zs2", StringComparison.OrdinalIgnoreCase) ? " UAPKI може не підтримувати внутрішній формат цього .zs2; за потреби скористайтеся конвертером, наданим вашим КНЕДП, до IIT key-6.dat." : string.Empty;
            return Results.BadRequest(new {message = "UAPKI не змогла відкрити файл ключа. Перевірте пароль і внутрішній формат контейнера; саме розширення файла не гарантує сумісність." + hint});
        } catch (InvalidDataException ex) {
            return Results.BadRequest(new {message = BrilelorBuildInfo.WithVersion(ex.Message)});
        } catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteExtendedErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT_UNIQUE) {
            return Results.Conflict(new {message = "Цей ключ уже додано до компанії."});
        } finally {
            // A file saved but not handed to a company record is removed.
            if (encryptedFileName is not null) certificateStore.Delete(encryptedFileName);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(container); if (certificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(certificate);
            if (resolvedCertificate is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(resolvedCertificate);
        }
    }

    // This is shared by create (userId is null) and update. The certificate holder is read
    // first, so an unreadable certificate or one outside the company is rejected before
    // anything is written.
    private static IResult SaveCashierUser(CashierUserSaveRequest request, string companyId, string? userId, CashierSessionManager sessions, CashierCertificateHolderReader holders)
    {
        CashierCertificateHolder? readHolder;
        try
        {
            readHolder = holders.Read(LocalApi.OwnerIdentityId(), companyId, request.CertificateId);
        }
        catch (UapkiUnavailableException)
        {
            return Results.Problem(title: "UAPKI native runtime не встановлено.", statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (Exception exception) when (exception is UapkiException or InvalidDataException or CryptographicException)
        {
            return Results.BadRequest(new { error = "Не вдалося прочитати ПІБ із сертифіката: " + exception.Message });
        }
        if (readHolder is null)
            return Results.BadRequest(new { error = "Оберіть сертифікат компанії та відкриту касу." });
        // A holder name sent by the client overrides the name read from the certificate. A
        // blank value falls back to the certificate name, and if both are blank the request is
        // rejected.
        var holderName = string.IsNullOrWhiteSpace(request.HolderName) ? readHolder.FullName : request.HolderName.Trim();
        if (string.IsNullOrWhiteSpace(holderName))
            return Results.BadRequest(new { error = "Вкажіть ПІБ касира." });
        try
        {
            // The trimmed username is stored, but the password is passed exactly as given. The
            // message output is forwarded to CashierSavedResult only when the save succeeds.
            return LocalApi.Store.SaveCashier(LocalApi.OwnerIdentityId(), companyId, userId, request.Username.Trim(), request.Password, request.CertificateId, request.FiscalRegisterId, holderName, out var message) switch
            {
                CashierSaveResult.Saved => CashierSavedResult(message, userId, sessions),
                CashierSaveResult.NotFound => Results.NotFound(),
                CashierSaveResult.InvalidSelection => Results.BadRequest(new { error = "Оберіть сертифікат компанії та відкриту касу." }),
                CashierSaveResult.PasswordRequired => Results.BadRequest(new { error = "Для нового користувача задайте пароль." }),
                _ => throw new InvalidOperationException("Unknown cashier save result."),
            };
        }
        catch (CashierUsernameConflictException)
        {
            return Results.Conflict(new { error = "Цей логін уже використовується в іншому кабінеті або компанії. Вкажіть інший логін." });
        }
    }

    /// <summary>
    /// A saved cashier: an edited cashier's sessions end, because the login, password or key may
    /// have changed; the reply carries the login actually stored (a suffix may be added on create).
    /// </summary>
    private static IResult CashierSavedResult(string username, string? userId, CashierSessionManager sessions)
    {
        if (userId is not null)
            sessions.RevokeUserSessions(userId);
        return Results.Ok(new { username });
    }
}
