/*
 * Maps the company-scoped cashier HTTP routes onto the given route builder: shift Z-report
 * closing, per-company setting flags, tax code create/read/update/delete, certificate holder
 * lookup, cashier user saving, fiscal register refresh and activation, and registration
 * completion. Most routes hand the request to static handlers in CompanyLocalEndpoints or
 * OperatorWorkspace. The tax code routes are written inline over the captured LocalDataStore,
 * passing the owner identity obtained from localOwnerIdentityId. On these routes, recognised store
 * exceptions are turned into HTTP results by ToTaxCodeErrorResult.
 */
using System.Security.Cryptography;
using Brilelor.Windows.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    /// <summary>
    /// localOwnerIdentityId is a delegate rather than a string, so the tax code lambdas call it on
    /// every request and use the identity current at that moment, not one fixed when the routes
    /// were mapped.
    /// </summary>
    private static void MapCompanyCashierEndpoints(IEndpointRouteBuilder app, LocalDataStore localDataStore, Func<string> localOwnerIdentityId)
    {
        app.MapPost("/api/companies/{companyId}/users/{userId}/z-report", OperatorWorkspace.CloseShiftAsync).WithName("CloseZReport");
        app.MapPost("/api/companies/{companyId}/automatic-cash-withdrawal", CompanyLocalEndpoints.SaveAutomaticCashWithdrawal).Produces(StatusCodes.Status204NoContent).Produces(StatusCodes.Status404NotFound).WithName("SetAutomaticCashWithdrawal");
        app.MapPost("/api/companies/{companyId}/ignore-offline-chain-limit", CompanyLocalEndpoints.SaveIgnoreOfflineChainLimit).Produces(StatusCodes.Status204NoContent).Produces(StatusCodes.Status404NotFound).WithName("SetIgnoreOfflineChainLimit");
        app.MapGet("/api/companies/{companyId}/tax-codes", (string companyId) =>
        {
            // The company must belong to the current owner before its tax codes are read;
            // otherwise the route answers 404, so another owner's company looks the same as one
            // that does not exist.
            return localDataStore.CompanyBelongsTo(localOwnerIdentityId(), companyId)
                ? Results.Ok(localDataStore.GetCompanyTaxCodes(companyId))
                : Results.NotFound();
        }).Produces<IReadOnlyList<TaxCodeRecord>>().Produces(StatusCodes.Status404NotFound).WithName("GetCompanyTaxCodes");
        app.MapPost("/api/companies/{companyId}/tax-codes", (string companyId, TaxCodeSaveRequest request) =>
        {
            try
            {
                var code = localDataStore.CreateCompanyTaxCode(localOwnerIdentityId(), companyId, request);
                // The Location header is built from the route's company id and the Id of the
                // record the store returned, for example /api/companies/c1/tax-codes/t7.
                return Results.Created($"/api/companies/{companyId}/tax-codes/{code.Id}", code);
            }
            catch (Exception exception) when (exception is TaxCodeCompanyNotFoundException or TaxCodeConflictException or ArgumentException)
            {
                return ToTaxCodeErrorResult(exception);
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
                return ToTaxCodeErrorResult(exception);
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
                return ToTaxCodeErrorResult(exception);
            }
        }).Produces(StatusCodes.Status204NoContent).Produces(StatusCodes.Status404NotFound).Produces(StatusCodes.Status409Conflict).WithName("DeleteCompanyTaxCode");
        app.MapGet("/api/companies/{companyId}/fiscal-register/holder", CompanyLocalEndpoints.GetCertificateHolder).Produces(StatusCodes.Status200OK).Produces(StatusCodes.Status400BadRequest).Produces(StatusCodes.Status404NotFound).Produces(StatusCodes.Status503ServiceUnavailable).WithName("GetCashierCertificateHolder");
        // Creating a cashier reuses SaveUser with a null user id; the PUT route below binds the
        // user id from the path instead.
        app.MapPost("/api/companies/{companyId}/users/cashier", (string companyId, CashierUserSaveRequest request, CashierSessionManager sessions, CashierCertificateHolderReader holders) =>
            CompanyLocalEndpoints.SaveUser(companyId, null, request, sessions, holders));
        app.MapPut("/api/companies/{companyId}/users/{userId}/cashier", CompanyLocalEndpoints.SaveUser);
        app.MapPost("/api/companies/{companyId}/fiscal-registers/refresh", CompanyLocalEndpoints.RefreshRegistersAsync).Produces(StatusCodes.Status200OK).Produces(StatusCodes.Status404NotFound).WithName("RefreshCompanyFiscalRegisters");
        app.MapPut("/api/companies/{companyId}/fiscal-registers/{fiscalNumber}/active", CompanyLocalEndpoints.SaveRegisterActive).Produces(StatusCodes.Status204NoContent).Produces(StatusCodes.Status404NotFound).Produces(StatusCodes.Status409Conflict).WithName("SetFiscalRegisterActive");
        // The route is declared as returning either a RegistrarRefreshResult body or 204 No
        // Content.
        app.MapPost("/api/companies/{companyId}/registration/complete", CompanyLocalEndpoints.CompleteRegistrationAsync).Produces<RegistrarRefreshResult>().Produces(StatusCodes.Status204NoContent).Produces(StatusCodes.Status503ServiceUnavailable).Produces(StatusCodes.Status400BadRequest).WithName("CompleteRegistration");
    }
}
