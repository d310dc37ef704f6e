using System.Security.Cryptography;
using Brilelor.Windows.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    /// <summary>
    /// Maps company-scoped cashier, tax-code and fiscal-register endpoints. Every handler checks
    /// ownership against the identity returned by localOwnerIdentityId at request time, so a
    /// company or user outside the current owner resolves to 404 rather than 403.
    /// </summary>
    private static void MapCompanyCashierEndpoints(WebApplication app, LocalDataStore localDataStore, Func<string> localOwnerIdentityId)
    {
        app.MapPost("/api/companies/{companyId}/users/{userId}/z-report", async (string companyId, string userId, HttpContext context, LocalDataStore store, FiscalService fiscal, FiscalHistoryService history, FiscalDocumentRenderer renderer, CashierExecutionContext cashierContext, CancellationToken cancellationToken) =>
        {
            // Z-report responses carry fiscal documents, so the browser must not cache them.
            context.Response.Headers.CacheControl = "no-store";
            var cashier = CurrentCashier(store, localOwnerIdentityId(), companyId, userId);
            if (cashier is null)
                return Results.NotFound();
            // The cashier scope stays active until the handler returns, so the state query, the
            // shift close and the document rendering all run under this cashier's certificate.
            using var currentCashier = cashierContext.Use(cashier);
            try
            {
                var state = await fiscal.GetStateAsync(companyId, cashier.FiscalNumber, cancellationToken);
                // A ShiftState of 1 is the only state treated as an open shift here. Any other
                // value, including a missing field, yields 409 before CloseShiftAsync is called,
                // so no close request is sent for a shift that is not open.
                if (FiscalService.ReadLong(state, "ShiftState") != 1)
                    return Results.Conflict(new { error = "Немає відкритої зміни для Z-звіту." });
                // Closing must happen before the lookups below, because the Z-report and
                // close-shift documents are read back from history only after the server accepts
                // the close.
                await fiscal.CloseShiftAsync(companyId, cashier.FiscalNumber, true, cancellationToken);
                // Both documents come from local history after the close. Their values are
                // whatever FirstDocument returns for the newest matching entry, and a failure
                // there is not caught by the fiscal-failure filter.
                var zReport = FirstDocument(history, renderer, companyId, cashier.FiscalNumber, "reports", "zrep");
                var reportClosed = FirstDocument(history, renderer, companyId, cashier.FiscalNumber, "receipts", "close-shift");
                return Results.Ok(new { zReport, reportClosed });
            }
            catch (Exception exception) when (IsFiscalApiFailure(exception))
            {
                return FiscalApiFailureResult(exception);
            }
        }).WithName("CloseZReport");
        app.MapPost("/api/companies/{companyId}/automatic-cash-withdrawal", (string companyId, AutomaticCashWithdrawalSaveRequest request) =>
        {
            return localDataStore.SetAutomaticCashWithdrawal(localOwnerIdentityId(), companyId, request.Enabled)
                ? Results.NoContent()
                : Results.NotFound();
        }).Produces(StatusCodes.Status204NoContent).Produces(StatusCodes.Status404NotFound).WithName("SetAutomaticCashWithdrawal");
        app.MapPost("/api/companies/{companyId}/ignore-offline-chain-limit", (string companyId, IgnoreOfflineChainLimitSaveRequest request) =>
        {
            return localDataStore.SetIgnoreOfflineChainLimit(localOwnerIdentityId(), companyId, request.Enabled)
                ? Results.NoContent()
                : Results.NotFound();
        }).Produces(StatusCodes.Status204NoContent).Produces(StatusCodes.Status404NotFound).WithName("SetIgnoreOfflineChainLimit");
        app.MapGet("/api/companies/{companyId}/tax-codes", (string companyId) =>
        {
            return localDataStore.CompanyBelongsTo(localOwnerIdentityId(), companyId)
                ? Results.Ok(localDataStore.GetCompanyTaxCodes(companyId))
                : Results.NotFound();
        }).Produces<IReadOnlyList<TaxCodeRecord>>().Produces(StatusCodes.Status404NotFound).WithName("GetCompanyTaxCodes");
        app.MapPost("/api/companies/{companyId}/tax-codes", (string companyId, TaxCodeSaveRequest request) =>
        {
            try
            {
                var code = localDataStore.CreateCompanyTaxCode(localOwnerIdentityId(), companyId, request);
                return Results.Created($"/api/companies/{companyId}/tax-codes/{code.Id}", code);
            }
            catch (Exception exception) when (exception is TaxCodeCompanyNotFoundException or TaxCodeConflictException or ArgumentException)
            {
                return TaxCodeApiFailure(exception);
            }
        }).Produces<TaxCodeRecord>(StatusCodes.Status201Created).Produces(StatusCodes.Status404NotFound).Produces(StatusCodes.Status409Conflict).Produces(StatusCodes.Status400BadRequest).WithName("CreateCompanyTaxCode");
        app.MapPut("/api/companies/{companyId}/tax-codes/{taxCodeId}", (string companyId, string taxCodeId, TaxCodeSaveRequest request) =>
        {
            try
            {
                return Results.Ok(localDataStore.UpdateCompanyTaxCode(localOwnerIdentityId(), companyId, taxCodeId, request));
            }
            catch (Exception exception) when (exception is TaxCodeCompanyNotFoundException or TaxCodeNotFoundException or TaxCodeConflictException or ArgumentException)
            {
                return TaxCodeApiFailure(exception);
            }
        }).Produces<TaxCodeRecord>().Produces(StatusCodes.Status404NotFound).Produces(StatusCodes.Status409Conflict).Produces(StatusCodes.Status400BadRequest).WithName("UpdateCompanyTaxCode");
        app.MapDelete("/api/companies/{companyId}/tax-codes/{taxCodeId}", (string companyId, string taxCodeId) =>
        {
            try
            {
                localDataStore.DeleteCompanyTaxCode(localOwnerIdentityId(), companyId, taxCodeId);
                return Results.NoContent();
            }
            catch (Exception exception) when (exception is TaxCodeCompanyNotFoundException or TaxCodeNotFoundException or TaxCodeConflictException)
            {
                return TaxCodeApiFailure(exception);
            }
        }).Produces(StatusCodes.Status204NoContent).Produces(StatusCodes.Status404NotFound).Produces(StatusCodes.Status409Conflict).WithName("DeleteCompanyTaxCode");
        // certificateId comes from the query string. The endpoint only reads the certificate
        // holder and saves nothing.
        app.MapGet("/api/companies/{companyId}/fiscal-register/holder", (string companyId, string certificateId, CashierCertificateHolderReader holders) =>
        {
            try
            {
                var holder = holders.Read(localOwnerIdentityId(), companyId, certificateId);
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
        }).Produces(StatusCodes.Status200OK).Produces(StatusCodes.Status400BadRequest).Produces(StatusCodes.Status404NotFound).Produces(StatusCodes.Status503ServiceUnavailable).WithName("GetCashierCertificateHolder");
        app.MapPost("/api/companies/{companyId}/users/cashier", (string companyId, CashierUserSaveRequest request, CashierSessionManager sessions, CashierCertificateHolderReader holders) =>
        {
            // The length check applies to the trimmed username, matching the trimmed value that
            // SaveCashier stores.
            if (string.IsNullOrWhiteSpace(request.Username) || request.Username.Trim().Length is < 3 or > 50)
                return Results.BadRequest(new { error = "Логін має містити від 3 до 50 символів." });
            // Creating a cashier requires a password, and it is checked untrimmed. For example, a
            // password of 7 characters followed by a space passes, because its length is 8.
            if (string.IsNullOrEmpty(request.Password) || request.Password.Length is < 8 or > 256)
                return Results.BadRequest(new { error = "Пароль має містити від 8 до 256 символів." });
            return SaveCashierUser(request, companyId, null, sessions, holders);
        });
        app.MapPut("/api/companies/{companyId}/users/{userId}/cashier", (string companyId, string userId, CashierUserSaveRequest request, CashierSessionManager sessions, CashierCertificateHolderReader holders) =>
        {
            if (string.IsNullOrWhiteSpace(request.Username) || request.Username.Trim().Length is < 3 or > 50)
                return Results.BadRequest(new { error = "Логін має містити від 3 до 50 символів." });
            // On update an empty or null password skips the length check, which lets an edit leave
            // the stored password as it is.
            if (!string.IsNullOrEmpty(request.Password) && request.Password.Length is < 8 or > 256)
                return Results.BadRequest(new { error = "Новий пароль має містити від 8 до 256 символів." });
            return SaveCashierUser(request, companyId, userId, sessions, holders);
        });
        app.MapPost("/api/companies/{companyId}/fiscal-registers/refresh", async (string companyId, LocalDataStore store, FiscalService fiscalService, CashierExecutionContext cashierContext, CancellationToken cancellationToken) =>
        {
            if (!store.CompanyBelongsTo(localOwnerIdentityId(), companyId))
                return Results.NotFound();
            var failures = new List<string>();
            var registersRefreshed = 0;
            // Cashiers are grouped by register, and the first login of each group is used. Each
            // register is then queried once, under that one cashier's certificate, even when
            // several cashiers share it.
            foreach (var cashier in store.GetCompanyCashierLoginRecords(localOwnerIdentityId(), companyId)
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
        }).Produces(StatusCodes.Status200OK).Produces(StatusCodes.Status404NotFound).WithName("RefreshCompanyFiscalRegisters");
        app.MapPut("/api/companies/{companyId}/fiscal-registers/{fiscalNumber}/active", (string companyId, string fiscalNumber, RegisterActiveRequest request) =>
        {
            // A register closed at the tax authority cannot be reactivated locally. An unmapped
            // enum value throws instead of returning a default response.
            return localDataStore.SetCompanyRegisterActive(localOwnerIdentityId(), companyId, fiscalNumber, request.Active) switch
            {
                RegisterActivationResult.Updated => Results.NoContent(),
                RegisterActivationResult.NotFound => Results.NotFound(),
                RegisterActivationResult.Closed => Results.Conflict(new { error = "Закритий у ДПС ПРРО не можна активувати." }),
                _ => throw new InvalidOperationException("Unknown register activation result."),
            };
        }).Produces(StatusCodes.Status204NoContent).Produces(StatusCodes.Status404NotFound).Produces(StatusCodes.Status409Conflict).WithName("SetFiscalRegisterActive");
        app.MapPost("/api/companies/{companyId}/registration/complete", async (string companyId, FiscalService fiscalService, CancellationToken cancellationToken) =>
        {
            try
            {
                var result = await fiscalService.RefreshRegistrarsAsync(localOwnerIdentityId(), companyId, cancellationToken);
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
        }).Produces<RegistrarRefreshResult>().Produces(StatusCodes.Status204NoContent).Produces(StatusCodes.Status503ServiceUnavailable).Produces(StatusCodes.Status400BadRequest).WithName("CompleteRegistration");

        // This is shared by create (userId is null) and update. The certificate holder is read
        // first, so an unreadable certificate or one outside the company is rejected before
        // anything is written.
        IResult SaveCashierUser(CashierUserSaveRequest request, string companyId, string? userId, CashierSessionManager sessions, CashierCertificateHolderReader holders)
        {
            CashierCertificateHolder? readHolder;
            try
            {
                readHolder = holders.Read(localOwnerIdentityId(), companyId, request.CertificateId);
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
                return localDataStore.SaveCashier(localOwnerIdentityId(), companyId, userId, request.Username.Trim(), request.Password, request.CertificateId, request.FiscalRegisterId, holderName, out var message) switch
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
    }
}
