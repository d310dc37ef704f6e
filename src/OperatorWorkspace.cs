using System.Security.Cryptography;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Cashier workspace endpoint bodies shared by the two route families:
/// /api/companies/{companyId}/operator/{userId}/... and /api/companies/{companyId}/cashiers/{userId}/...
/// (Z report also /users/{userId}/z-report).
/// </summary>
internal static class OperatorWorkspace
{
    public static async Task<IResult> GetStateAsync(string companyId, string userId, HttpContext context, LocalDataStore store, FiscalService fiscal, CashierExecutionContext cashierContext, CancellationToken cancellationToken)
    {
        context.Response.Headers.CacheControl = "no-store";
        var cashier = Program.FindCashierLoginRecord(store, LocalApi.OwnerIdentityId(), companyId, userId);
        if (cashier is null) return Results.NotFound();
        using var currentCashier = cashierContext.Use(cashier);
        try
        {
            var state = await fiscal.GetOperatorStateAsync(companyId, cashier.FiscalNumber, cancellationToken);
            return Results.Ok(new
            {
                shiftOpen = state.ShiftOpen,
                balance = state.CashBalance,
                manualOffline = state.ManualOffline,
                balanceVerified = state.CashBalanceVerified,
                balanceError = state.CashBalanceError
            });
        }
        catch (Exception exception) when (Program.IsFiscalError(exception)) { return Program.ToFiscalErrorResult(exception); }
    }

    public static async Task<IResult> OpenShiftAsync(string companyId, string userId, HttpContext context, LocalDataStore store, FiscalService fiscal, CashierExecutionContext cashierContext, CancellationToken cancellationToken)
    {
        context.Response.Headers.CacheControl = "no-store";
        var cashier = Program.FindCashierLoginRecord(store, LocalApi.OwnerIdentityId(), companyId, userId);
        if (cashier is null) return Results.NotFound();
        using var currentCashier = cashierContext.Use(cashier);
        try
        {
            var state = await fiscal.GetStateAsync(companyId, cashier.FiscalNumber, cancellationToken);
            if (state is null)
                return Results.Problem(statusCode: StatusCodes.Status409Conflict, title: "ДПС не повернула стан ПРРО; зміну не відкрито.");
            if (FiscalService.ReadLong(state, "ShiftState") == 1) return Results.Conflict(new { error = "Зміна вже відкрита." });
            var opened = await fiscal.OpenShiftAsync(companyId, cashier.FiscalNumber, cancellationToken);
            return Results.Ok(new { message = opened });
        }
        catch (Exception exception) when (Program.IsFiscalError(exception)) { return Program.ToFiscalErrorResult(exception); }
    }

    public static async Task<IResult> CashAsync(string companyId, string userId, OperatorCashRequest request, HttpContext context, LocalDataStore store, FiscalService fiscal, CashierExecutionContext cashierContext, CancellationToken cancellationToken)
    {
        context.Response.Headers.CacheControl = "no-store";
        var cashier = Program.FindCashierLoginRecord(store, LocalApi.OwnerIdentityId(), companyId, userId);
        if (cashier is null) return Results.NotFound();
        if (request.Amount <= 0m || request.Amount > 999_999_999.99m || decimal.Round(request.Amount, 2) != request.Amount)
            return Results.BadRequest(new { error = "Сума має бути більшою за нуль і містити не більше двох знаків після коми." });
        using var currentCashier = cashierContext.Use(cashier);
        try
        {
            var result = await fiscal.OperatorCashAsync(companyId, cashier.FiscalNumber, request.Amount, request.CashIn, cancellationToken);
            return Results.Ok(new
            {
                initialBalance = result.InitialBalance,
                finalBalance = result.FinalBalance,
                operationNumber = result.FiscalNumber
            });
        }
        catch (Exception exception) when (Program.IsFiscalError(exception)) { return Program.ToFiscalErrorResult(exception); }
    }

    public static async Task<IResult> SaleAsync(string companyId, string userId, OperatorSaleRequest request, HttpContext context, LocalDataStore store, FiscalService fiscal, FiscalHistoryService history, FiscalDocumentRenderer renderer, CashierExecutionContext cashierContext, CancellationToken cancellationToken)
    {
        context.Response.Headers.CacheControl = "no-store";
        var cashier = Program.FindCashierLoginRecord(store, LocalApi.OwnerIdentityId(), companyId, userId);
        if (cashier is null) return Results.NotFound();
        if (request.Products is null || request.Products.Count is 0 or > 100)
            return Results.BadRequest(new { error = "Чек має містити від 1 до 100 товарних позицій." });
        if (request.PaymentMethod is not ("cash" or "card"))
            return Results.BadRequest(new { error = "Оберіть оплату готівкою або карткою." });
        using var currentCashier = cashierContext.Use(cashier);
        try
        {
            var taxCodes = store.GetCompanyTaxCodes(companyId);
            var products = new List<FiscalProductDraft>(request.Products.Count);
            foreach (var item in request.Products)
            {
                if (string.IsNullOrWhiteSpace(item.Name) ||
                    item.Name.Trim().Length > 200 ||
                    item.Quantity <= 0m ||
                    item.Quantity > 999_999m ||
                    decimal.Round(item.Quantity, 3) != item.Quantity ||
                    item.Price < 0m ||
                    item.Price > 999_999_999.99m ||
                    decimal.Round(item.Price, 2) != item.Price)
                    return Results.BadRequest(new { error = "Перевірте назву, кількість (до 3 знаків) і ціну (до 2 знаків) кожного товару." });
                var lineTotal = decimal.Round(item.Quantity * item.Price,
                    2, MidpointRounding.AwayFromZero);
                var taxLetter = TaxLetterResolver.Resolve(string.Concat(item.TaxLetters ?? []), taxCodes);
                products.Add(new(null!, null!, null!,
                    item.Name.Trim(), item.Quantity, item.Price, lineTotal, taxLetter));
            }
            var unroundedTotal = products.Sum(product => product.Cost);
            var customerTotal = FiscalService.RoundDownCustomerTotal(unroundedTotal);
            if (customerTotal <= 0m)
                return Results.BadRequest(new { error = "Після заокруглення до десяти копійок сума чека має бути більшою за нуль." });
            var taxes = FiscalTaxCalculator.Build(products, taxCodes);
            var state = await fiscal.GetStateAsync(companyId, cashier.FiscalNumber, cancellationToken);
            if (state is null)
                return Results.Problem(statusCode: StatusCodes.Status409Conflict, title: "ДПС не повернула стан ПРРО; продаж не фіскалізовано.");
            if (FiscalService.ReadLong(state, "ShiftState") != 1)
            {
                // A receipt requires an open shift, so one is opened automatically.
                await fiscal.OpenShiftAsync(companyId, cashier.FiscalNumber, cancellationToken);
            }
            var payment = request.PaymentMethod == "cash"
                ? new FiscalPaymentDraft(0, "Готівка", customerTotal, customerTotal, 0m, null)
                : new FiscalPaymentDraft(1, "Безготівкова", customerTotal, customerTotal, 0m, null);
            var input = new FiscalReceiptInput(
                Sum: customerTotal, NoRoundSum: unroundedTotal, RoundSum: unroundedTotal - customerTotal,
                DiscountSum: null, Comment: null, ReturnFiscalNumber: null, StornoFiscalNumber: null,
                PartPayType: null, PartPaySum: null, PartPayPercent: null, PrepaymentFiscalNumber: null, Products: products, Payments: [payment], Taxes: taxes);
            var receiptNumber = await fiscal.ReceiptAsync(companyId, cashier.FiscalNumber, input, 0, cancellationToken);
            var document = Program.FindReceiptView(history, renderer, companyId, cashier.FiscalNumber, "sale", receiptNumber);
            return Results.Ok(new { message = receiptNumber, document });
        }
        catch (Exception exception) when (Program.IsFiscalError(exception)) { return Program.ToFiscalErrorResult(exception); }
    }

    public static async Task<IResult> XReportAsync(string companyId, string userId, HttpContext context, LocalDataStore store, FiscalService fiscal, CashierExecutionContext cashierContext, CancellationToken cancellationToken)
    {
        context.Response.Headers.CacheControl = "no-store";
        var cashier = Program.FindCashierLoginRecord(store, LocalApi.OwnerIdentityId(), companyId, userId);
        if (cashier is null) return Results.NotFound();
        using var currentCashier = cashierContext.Use(cashier);
        try
        {
            var state = await fiscal.GetStateAsync(companyId, cashier.FiscalNumber, cancellationToken);
            if (FiscalService.ReadLong(state, "ShiftState") != 1)
                return Results.Conflict(new { error = "X-звіт можна сформувати лише для відкритої зміни." });
            var totals = await fiscal.CurrentShiftTotalsAsync(companyId, cashier.FiscalNumber, cancellationToken);
            if (totals is null)
                return Results.Problem(statusCode: StatusCodes.Status409Conflict, title: "ДПС не повернула підсумки для X-звіту.");
            var registrar = fiscal.FindRegistrar(companyId, cashier.FiscalNumber) ?? throw new FiscalRequestException(StatusCodes.Status404NotFound, "ПРРО касира не знайдено.");
            var reportContext = fiscal.CurrentShiftReportContext(companyId, cashier.FiscalNumber, totals, state);
            var text = FiscalZReportFormatter.RenderX(
                totals, registrar, state, DpsFiscalProtocol.UkrainianNow(),
                reportContext.OpeningCashBalance, reportContext.OpenedAt, reportContext.LastReceipt,
                reportContext.ServiceTotals);
            return Results.Ok(new { text });
        }
        catch (Exception exception) when (Program.IsFiscalError(exception)) { return Program.ToFiscalErrorResult(exception); }
    }

    public static async Task<IResult> CloseShiftAsync(string companyId, string userId, HttpContext context, LocalDataStore store, FiscalService fiscal, FiscalHistoryService history, FiscalDocumentRenderer renderer, CashierExecutionContext cashierContext, CancellationToken cancellationToken)
    {
        // Z-report responses carry fiscal documents, so the browser must not cache them.
        context.Response.Headers.CacheControl = "no-store";
        var cashier = Program.FindCashierLoginRecord(store, LocalApi.OwnerIdentityId(), companyId, userId);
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
            // whatever FindLatestDocumentView returns for the newest matching entry, and a
            // fiscal error there meets the same filter as one from the close.
            var zReport = Program.FindLatestDocumentView(history, renderer, companyId, cashier.FiscalNumber, "reports", "zrep");
            var reportClosed = Program.FindLatestDocumentView(history, renderer, companyId, cashier.FiscalNumber, "receipts", "close-shift");
            return Results.Ok(new { zReport, reportClosed });
        }
        catch (Exception exception) when (Program.IsFiscalError(exception))
        {
            return Program.ToFiscalErrorResult(exception);
        }
    }
}
