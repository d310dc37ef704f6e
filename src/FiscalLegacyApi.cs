/*
 * Adapts a legacy cash-register HTTP contract onto the fiscal service, local store, cashier
 * sessions, history and periodic-report services held in the fields. HandleAsync builds a "METHOD
 * path" key from the operation. It serves login, refresh and logout directly, authenticates every
 * other call by bearer token, and places that cashier in the execution context for the rest of the
 * request. Fiscal mutations that carry an Idempotency-Key header go through
 * ExecuteIdempotentAsync, which hashes the request, reserves a per-register row, runs the route,
 * renders its IResult into bytes and then stores or releases the outcome. Route maps each key to a
 * handler and turns known fiscal, signing and input exceptions into HTTP results. The remaining
 * helpers read request bodies, resolve company and register numbers, parse products and payments,
 * and pick shift ids.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelor.Windows.Infrastructure;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Exposes the contract implemented by the shop cash-registrar program without adding a catch-all route.
/// </summary>
public sealed class FiscalLegacyApi
{
    /// <summary>
    /// Collaborators are assigned once by the constructor and no field changes per request; the
    /// cashier for a request lives only in cashierContext, which HandleAsync sets.
    /// </summary>
    FiscalService fiscal; LocalDataStore store; CashierSessionManager sessions; CashierExecutionContext cashierContext; FiscalHistoryService history;
    FiscalPeriodicReportService periodicReports;
    ILogger<FiscalLegacyApi> logger;
    /// <summary>Creates the adapter that exposes the legacy local fiscalization endpoints.</summary>
    public FiscalLegacyApi(FiscalService fiscal, LocalDataStore store,
        CashierSessionManager sessions, CashierExecutionContext cashierContext, FiscalHistoryService history,
        FiscalPeriodicReportService periodicReports,
        ILogger<FiscalLegacyApi> logger)
    { this.fiscal = fiscal; this.store = store; this.sessions = sessions; this.cashierContext = cashierContext; this.history = history; this.periodicReports = periodicReports; this.logger = logger; }

    /// <summary>Serves the legacy operation through the Windows cashier session flow.</summary>
    public async Task<IResult> HandleAsync(HttpContext context, LegacyApiOperation operation, CancellationToken cancellationToken = default)
    {
        // Dispatch key, for example "POST /api/Receipt/Create". The same string is matched here,
        // in IsFiscalMutation and in the switch in Route, so a path must be spelled identically in
        // all three places.
        var key = operation.Method + " " + operation.Path;
        // Login and refresh run before any bearer check because the caller has no valid access
        // token yet.
        if (key == "POST /api/Auth/Login") return await LoginAsync(context, cancellationToken);
        if (key == "GET /api/Auth/Refresh/{refreshToken}")
        {
            // The old refresh token comes from the route value. A missing or empty value skips the
            // session manager and answers 401, just as a rejected token does.
            var previous = context.Request.RouteValues["refreshToken"]?.ToString();
            var refreshed = string.IsNullOrEmpty(previous) ? null : sessions.Refresh(previous);
            return refreshed is null ? Results.Unauthorized() : Results.Ok(refreshed);
        }

        // GetBearerToken yields null when the Authorization header is absent or not a Bearer
        // scheme; logout passes that value on as is and answers 200 after the call.
        var token = GetBearerToken(context);
        if (key == "POST /api/Auth/Logout") { sessions.Logout(token); return Results.Ok(); }
        // Every business operation uses the Windows-owned cashier identity; body credentials are ignored after login.
        var cashier = sessions.Authenticate(token);
        // A failed authentication ends every remaining route with 401 before any store or fiscal
        // call is made.
        if (cashier is null) return Results.Unauthorized();
        // The cashier is placed in the execution context through a disposable scope that ends when
        // HandleAsync returns, after the awaited route has completed. Company, FiscalNumber,
        // FindRefundOrigin and Filter read cashierContext.Current.
        using var currentCashier = cashierContext.Use(cashier);
        // Status lookup for an earlier idempotent call; the store is queried with the cashier's
        // register id together with the key.
        if (key == "GET /api/maria/operations/{idempotencyKey}")
        {
            var value = context.Request.RouteValues["idempotencyKey"]?.ToString();
            // Only the 32-hex-digit "N" form is accepted. A dashed or braced GUID has a different
            // length and is rejected here, even though Guid could parse it in another format.
            if (value is null || value.Length != 32 || !Guid.TryParseExact(value, "N", out var parsedKey))
                return Results.BadRequest(new { error = "invalid_idempotency_key" });
            // Guid.ToString("N") emits lowercase, so an uppercase key and its lowercase spelling
            // address the same row.
            value = parsedKey.ToString("N"); // canonicalize case in public status responses/storage lookups
            var operationRecord = store.GetMariaFiscalOperation(cashier.FiscalRegisterId, value);
            if (operationRecord is null) return Results.NotFound(new { error = "operation_not_found" });
            // A nested result is decoded only for finished rows; a pending row reports result as
            // null together with its status and stored error.
            JsonElement? nestedResult = operationRecord.Status is "completed" or "failed"
                ? DecodeSavedOperationResult(operationRecord) : null;
            // The reply is always 200 with status, result and error, whatever state the row is in.
            return Results.Json(new { status = operationRecord.Status, result = nestedResult, error = operationRecord.Error });
        }
        // Without this header, or for a read such as Receipt/Get, the route runs directly and a
        // repeated call executes the operation again.
        var operationKey = context.Request.Headers["Idempotency-Key"].ToString();
        return IsFiscalMutation(key) && operationKey.Length > 0
            ? await ExecuteIdempotentAsync(context, cashier.FiscalRegisterId, operationKey, () => Route(context, key, cashier, operation, cancellationToken), cancellationToken)
            : await Route(context, key, cashier, operation, cancellationToken);
    }

    /// <summary>
    /// Guards one fiscal mutation per register and key. The store reserves a row holding the
    /// request hash, a reserved but unfinished row blocks repeated calls, finished rows are
    /// replayed from stored bytes, and 5xx outcomes release the row so the next call with the key
    /// runs again.
    /// </summary>
    async Task<IResult> ExecuteIdempotentAsync(HttpContext context, string registerScope, string operationKey,
        Func<Task<IResult>> operation, CancellationToken cancellationToken)
    {
        // The header is validated exactly as in the status lookup, so both paths agree on which
        // keys can exist.
        if (operationKey.Length != 32 || !Guid.TryParseExact(operationKey, "N", out var parsedKey))
            return Results.BadRequest(new { error = "invalid_idempotency_key" });
        operationKey = parsedKey.ToString("N"); // request hashes never depend on the caller's key spelling
        // The hash is taken before the route reads the body; ComputeRequestSha256Async rewinds the
        // buffered stream so Body can read it again afterwards.
        var requestHash = await ComputeRequestSha256Async(context.Request, cancellationToken);
        MariaFiscalOperationRecord saved;
        // The store receives the register, the normalized key and the hash. A
        // MariaFiscalOperationConflictException it raises is answered with 409
        // idempotency_conflict, and the operation does not run.
        try { saved = store.BeginMariaFiscalOperation(registerScope, operationKey, requestHash); }
        catch (MariaFiscalOperationConflictException) { return Results.Conflict(new { error = "idempotency_conflict" }); }
        // WasCreated false means the key already had a row for this register.
        if (!saved.WasCreated)
        {
            // Completed and failed rows are replayed with their stored status, content type and
            // bytes.
            if (saved.Status is "completed" or "failed") return ReplaySavedOperation(saved);
            // A pending row is either in-flight or was orphaned by a crash after begin.
            return Results.Conflict(new { error = "operation_pending" });
        }
        // The route's IResult is not written to the real response. CaptureResultAsync first
        // renders it into memory so the exact status, content type and bytes can be stored before
        // they are replayed.
        var result = await operation();
        var captured = await CaptureResultAsync(result, context.RequestServices, cancellationToken);
        // Status bands decide storage. 200-299 is completed with no error text; any other code
        // below 500, including 4xx results from Route, is failed with the body as error text; 500
        // and above releases the row. For example, a 400 for an empty product list is stored and
        // replayed on retry, while a 503 from DpsTransportException is not.
        if (captured.StatusCode is >= 200 and < 300) store.CompleteMariaFiscalOperation(registerScope, operationKey, "completed", captured.StatusCode, captured.ContentType, captured.Body, null);
        else if (captured.StatusCode < 500) store.CompleteMariaFiscalOperation(registerScope, operationKey, "failed", captured.StatusCode, captured.ContentType, captured.Body, Encoding.UTF8.GetString(captured.Body));
        // Do not cache responses that may represent a transport outcome to DPS. The row is released, so a retry
        // runs the operation again, which first verifies at DPS what became of the earlier document.
        else store.ReleaseMariaFiscalOperation(registerScope, operationKey);
        // The response is rebuilt from the captured values in the record shape the store returns,
        // so a first call and a replay both go through ReplaySavedOperation. A 5xx is labelled
        // pending but still carries its status and body, so the caller sees the 503 rather than a
        // 202.
        return ReplaySavedOperation(new MariaFiscalOperationRecord(registerScope, operationKey, requestHash,
            captured.StatusCode is >= 200 and < 300 ? "completed" : captured.StatusCode < 500 ? "failed" : "pending",
            captured.StatusCode, captured.ContentType, captured.Body,
            captured.StatusCode < 500 && captured.StatusCode is < 200 or >= 300 ? Encoding.UTF8.GetString(captured.Body) : null,
            saved.CreatedAtUtc, DateTimeOffset.UtcNow, false));
    }

    /// <summary>
    /// The hash input is the method, a newline, the path plus query string, a newline, then the raw
    /// body bytes. For a bodiless GET /api/Shift/Open it is "GET\n/api/Shift/Open\n", so a changed
    /// query string or body gives a different hash under the same key.
    /// </summary>
    static async Task<string> ComputeRequestSha256Async(HttpRequest request, CancellationToken cancellationToken)
    {
        // EnableBuffering makes the body seekable so it can be read here and read again by Body
        // later in the same request.
        request.EnableBuffering();
        if (request.Body.CanSeek) request.Body.Position = 0;
        using var body = new MemoryStream();
        await request.Body.CopyToAsync(body, cancellationToken);
        // Rewinding after the copy lets the route see the body from its start; without it the
        // handler would read an exhausted stream.
        if (request.Body.CanSeek) request.Body.Position = 0;
        var prefix = Encoding.UTF8.GetBytes($"{request.Method}\n{request.Path}{request.QueryString}\n");
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        sha256.AppendData(prefix);
        // GetBuffer avoids copying the stream but can include unused capacity, so only Length
        // bytes are hashed. The checked cast throws OverflowException instead of wrapping for a
        // body above int.MaxValue bytes.
        sha256.AppendData(body.GetBuffer(), 0, checked((int)body.Length));
        // Lowercase hex of the 32-byte digest, 64 characters long.
        return Convert.ToHexStringLower(sha256.GetHashAndReset());
    }

    /// <summary>
    /// Executes the IResult against a throwaway DefaultHttpContext whose response body is a
    /// MemoryStream. The request's service provider is passed so results that resolve services
    /// while writing can find them, and the request's token becomes RequestAborted.
    /// </summary>
    static async Task<CapturedLegacyResult> CaptureResultAsync(IResult result, IServiceProvider requestServices,
        CancellationToken cancellationToken)
    {
        await using var body = new MemoryStream();
        var httpContext = new DefaultHttpContext { RequestServices = requestServices, RequestAborted = cancellationToken };
        httpContext.Response.Body = body;
        await result.ExecuteAsync(httpContext);
        // DefaultHttpContext starts with status 200, so a result that never sets a status is
        // captured as 200.
        return new CapturedLegacyResult(httpContext.Response.StatusCode, httpContext.Response.ContentType, body.ToArray());
    }

    /// <summary>
    /// A record with no stored status or body is reported as pending with 202. Otherwise the saved
    /// bytes are decoded as UTF-8 and written with their original status and content type.
    /// </summary>
    static IResult ReplaySavedOperation(MariaFiscalOperationRecord operation)
    {
        if (!operation.ResponseStatus.HasValue || operation.ResponseBody is null)
            return Results.Json(new { status = "pending", result = (object?)null, error = operation.Error }, statusCode: StatusCodes.Status202Accepted);
        return Results.Content(Encoding.UTF8.GetString(operation.ResponseBody),
            operation.ResponseContentType, Encoding.UTF8, operation.ResponseStatus.Value);
    }

    /// <summary>Parses a stored JSON body while preserving malformed non-empty text as a JSON string.</summary>
    static JsonElement? DecodeSavedOperationResult(MariaFiscalOperationRecord operation)
    {
        // An empty or null body gives a null result instead of a parse error.
        if (operation.ResponseBody is null || operation.ResponseBody.Length == 0) return null;
        try
        {
            using var document = JsonDocument.Parse(operation.ResponseBody);
            // Clone detaches the element from the document, which is disposed when the method
            // returns.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Text results are parsed too, so a body of 12345 becomes the JSON number 12345, while
            // text that is not valid JSON, such as abc, is wrapped as one JSON string.
            return JsonSerializer.SerializeToElement(Encoding.UTF8.GetString(operation.ResponseBody));
        }
    }

    /// <summary>Only fiscal-state mutations have caller-scoped key semantics; lookup reads, support requests and credentials do not.</summary>
    static bool IsFiscalMutation(string operation) => operation is
        "GET /api/Shift/Open" or "GET /api/Shift/Close" or "POST /api/Cash/CashIn" or "POST /api/Cash/CashOut" or
        "POST /api/Receipt/Create" or "POST /api/Receipt/Refund" or "POST /api/Receipt/Storno" or
        "POST /api/Receipt/Create/v2" or "POST /api/Receipt/Refund/v2" or
        "POST /api/Receipt/CashWithdrawal" or "POST /api/SalesReport/GetXReport";

    /// <summary>
    /// Maps each dispatch key to its handler; a key without a branch returns the unimplemented
    /// result from LegacyApiEndpoints. The catch blocks turn expected failures into HTTP results,
    /// and any other exception leaves Route unhandled.
    /// </summary>
    async Task<IResult> Route(HttpContext context, string key, CashierLoginRecord cashier, LegacyApiOperation operation, CancellationToken cancellationToken)
    {
        try
        {
            // Handlers that take a bool or an int receive the variant: Cash true for CashIn,
            // Receipt 0 for Create, 1 for Refund and 4 for CashWithdrawal. The v1 and v2 receipt
            // routes share one handler except for Filter, and Shift/Close passes the close result
            // through ResolveClosedShiftId.
            return key switch
            {
                "GET /api/System/GetTaxServerState" => await ServerState(cancellationToken),
                "POST /api/Certificates/GetBusinessUnitsFromPrivateKey" => await BusinessUnits(context, cancellationToken),
                "GET /api/PRRO/GetInfo" => Info(context),
                "GET /api/PRRO/GetReceiptHeader" => ReceiptHeader(context),
                "GET /api/CertificateState/Get" => CertificateState(cashier),
                "GET /api/PRRO/GetState" => await GetState(context, cancellationToken),
                "POST /api/PRRO/Online" => await Online(context, cancellationToken),
                "POST /api/PRRO/Offline" => await Offline(context, cancellationToken),
                "POST /api/PRRO/ChangePrroWorkMode" => await ChangeMode(context, cancellationToken),
                "GET /api/Shift/Open" => await OpenShift(context, cancellationToken),
                "GET /api/Shift/Close" => Text(ResolveClosedShiftId(await fiscal.CloseShiftAsync(Company(context)!, FiscalNumber(context)!, cancellationToken))),
                "POST /api/Cash/CashIn" => await Cash(context, true, cancellationToken),
                "POST /api/Cash/CashOut" => await Cash(context, false, cancellationToken),
                "POST /api/Receipt/Create" => await Receipt(context, 0, cancellationToken),
                "POST /api/Receipt/Create/v2" => await Receipt(context, 0, cancellationToken),
                "POST /api/Receipt/Refund" => await Receipt(context, 1, cancellationToken),
                "POST /api/Receipt/Refund/v2" => await Receipt(context, 1, cancellationToken),
                "POST /api/Receipt/FindRefundOrigin" => await FindRefundOrigin(context, cancellationToken),
                "POST /api/Receipt/Storno" => await Storno(context, cancellationToken),
                "POST /api/Receipt/CashWithdrawal" => await Receipt(context, 4, cancellationToken),
                "POST /api/Receipt/Get" => await ReceiptDocument(context, cancellationToken),
                "POST /api/Receipt/Get/v2" => await ReceiptDocument(context, cancellationToken),
                "POST /api/Receipt/GetTxt" => await ReceiptText(context, cancellationToken),
                "POST /api/SalesReport/GetZReport" => await ZReport(context, cancellationToken),
                "POST /api/SalesReport/GetTxtZReport" => await ZText(context, cancellationToken),
                "POST /api/SalesReport/GetXReport" => await JsonOrNoContent(await fiscal.CurrentShiftXReportJsonAsync(Company(context), FiscalNumber(context, await Body(context, cancellationToken)), cancellationToken)),
                "POST /api/SalesReport/GetTxtXReport" => await XText(context, cancellationToken),
                "POST /api/SalesReport/GetPeriodicReport" => await PeriodicReport(context, cancellationToken),
                "POST /api/SalesReport/GetTxtPeriodicReport" => await PeriodicReportText(context, cancellationToken),
                "POST /api/Receipt/GetByFilter" => await Filter(context, false, cancellationToken),
                "POST /api/Receipt/GetByFilter/v2" => await Filter(context, true, cancellationToken),
                "POST /api/PRRO/RestoreHistory" => await Restore(context, cancellationToken),
                "POST /api/Support/GetPRROStateFromTax" => await SupportState(context, cancellationToken),
                "POST /api/Support/GetPRROStateFromStorage" => StoredState(context),
                "POST /api/Support/GetAllShifts" => await SupportShifts(context, cancellationToken),
                "POST /api/Support/GetOfflineSessions" => OfflineSessions(context),
                "POST /api/Support/Search" => await SupportSearch(context, cancellationToken),
                "POST /api/Support/GetReceiptByFiscalNumber" => await SupportReceipt(context, cancellationToken),
                "POST /api/Support/Get" => await SupportReceipt(context, cancellationToken),
                "POST /api/Support/GetAllReceiptsByFilter" => await SupportFilter(context, cancellationToken),
                "POST /api/Support/GetReceiptsCountByFilter" => await SupportCount(context, cancellationToken),
                _ => LegacyApiEndpoints.Unimplemented(operation),
            };
        }
        catch (DpsTransportException ex)
        {
            // Transport failures become 503, which ExecuteIdempotentAsync does not store, so a
            // retry can check whether DPS actually received the document.
            logger.LogWarning("Legacy API {Key} failed: DPS unavailable. Message={Message} Reason={Reason} RequestNotSent={RequestNotSent}", key, ex.Message, ex.Reason ?? ex.InnerException?.Message, ex.RequestNotSent);
            // The problem title is fixed and the DPS message goes into the detail.
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status503ServiceUnavailable, title: "Фіскальний сервер недоступний");
        }
        catch (DpsRejectedException ex)
        {
            logger.LogWarning("Legacy API {Key} rejected by DPS. Status={Status} ErrorCode={ErrorCode} Message={Message}", key, ex.StatusCode, ex.ErrorCode, ex.Message);
            // DPS's own HTTP status is reused as the response status, and the error code, when
            // present, prefixes the detail as "code: message". A rejection below 500 is therefore
            // stored as failed by ExecuteIdempotentAsync.
            return Results.Problem(string.IsNullOrWhiteSpace(ex.ErrorCode) ? ex.Message : $"{ex.ErrorCode}: {ex.Message}", statusCode: ex.StatusCode, title: "Фіскальний сервер відхилив запит");
        }
        catch (FiscalRequestException ex)
        {
            logger.LogWarning("Legacy API {Key} failed. Status={Status} Message={Message}", key, ex.StatusCode, ex.Message);
            // FiscalRequestException carries the status chosen by the throwing handler, for
            // example 400 for absent input, 409 for absent local state and 502 for unconvertible
            // DPS data; its message becomes the problem title.
            return Results.Problem(statusCode: ex.StatusCode, title: ex.Message);
        }
        catch (UapkiUnavailableException ex)
        {
            // The native module is a deployment dependency, not a fiscal-protocol validation failure.
            logger.LogWarning(ex, "Legacy API {Key} failed: UAPKI could not be loaded. Message={Message}", key, ex.Message);
            // Answered with 503, so ExecuteIdempotentAsync releases the key and a retry after the
            // module loads runs the operation again.
            return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status503ServiceUnavailable, title: "UAPKI недоступна: не вдалося запустити криптомодуль.");
        }
        catch (IssuerDiscoveryException ex)
        {
            // KNEDP infrastructure, not malformed data, prevented certificate provenance from being established.
            logger.LogWarning(ex, "Legacy API {Key} failed: certificate could not be obtained from the KNEDP. Message={Message}", key, ex.Message);
            // Also 503, and therefore not stored under an idempotency key.
            return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status503ServiceUnavailable, title: "Не вдалося отримати сертифікат у КНЕДП.");
        }
        catch (UapkiException ex)
        {
            // The cryptographic and XML-DSig fault is already diagnostic; do not collapse it into a 500.
            logger.LogWarning("Legacy API {Key} failed: UAPKI signing error. ErrorCode={ErrorCode} ErrorName={ErrorName} Method={Method} MethodMs={MethodMs} NetworkError={NetworkError} Message={Message}", key, ex.ErrorCode, ex.ErrorName, ex.Method, ex.ElapsedMs, ex.IsNetworkError, ex.Message);
            // Signing errors are 400, which the idempotency wrapper stores as failed, so a retry
            // with the same key replays this error instead of signing again.
            return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest, title: "Не вдалося засвідчити запит КЕП.");
        }
        catch (InvalidDataException ex)
        {
            logger.LogWarning("Legacy API {Key} rejected invalid data: {Message}", key, ex.Message);
            // This branch returns a plain error object rather than a problem document.
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (System.Xml.XmlException ex)
        {
            // A persisted fiscal XML that violates DPS's one-element-per-payment invariant.
            logger.LogWarning(ex, "Legacy API {Key} received malformed fiscal XML.", key);
            // 422 keeps XML read failures distinct from request validation errors.
            return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status422UnprocessableEntity, title: "Не вдалося прочитати фіскальний документ.");
        }
        catch (JsonException)
        {
            // Malformed JSON from Body, Deserialize or ReadFromJsonAsync inside any handler ends
            // up here as 400.
            return Results.BadRequest(new { error = "Тіло запиту не є дійсним JSON." });
        }
    }

    /// <summary>
    /// Reads userName, password and prroFiscalNumber from the body. Only user and password are
    /// required here, and a whitespace-only user is rejected while a whitespace password is
    /// allowed.
    /// </summary>
    async Task<IResult> LoginAsync(HttpContext context, CancellationToken cancellationToken)
    {
        try
        {
            var body = await Body(context, cancellationToken);
            var user = FiscalService.ReadString(body, "userName");
            var password = FiscalService.ReadString(body, "password");
            // A numeric register value is converted to text with invariant culture; otherwise the
            // string value is used, and a null value is passed on to Login.
            var registrar = FiscalService.ReadLong(body, "prroFiscalNumber")?.ToString(CultureInfo.InvariantCulture)
                ?? FiscalService.ReadString(body, "prroFiscalNumber");
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
                return Results.BadRequest(new { error = "Вкажіть логін і пароль касира." });

            var session = sessions.Login(user, password, registrar);
            return session is null ? Results.Unauthorized() : Results.Ok(session);
        }
        catch (JsonException)
        {
            return Results.BadRequest(new { error = "Тіло запиту не є дійсним JSON." });
        }
    }

    /// <summary>
    /// A 204 from DPS is passed through; otherwise the response bytes are decoded by
    /// DpsFiscalClient and returned as JSON text without being reparsed.
    /// </summary>
    async Task<IResult> ServerState(CancellationToken cancellationToken)
    {
        var response = await fiscal.GetServerStateAsync(cancellationToken);
        return response.IsNoContent ? Results.NoContent() : Results.Text(DpsFiscalClient.Decode(response.Body), "application/json");
    }

    /// <summary>
    /// Takes a multipart form with a key container, an optional certificate and a password, reads
    /// both files into memory and hands them to ImportObjectsAsync.
    /// </summary>
    async Task<IResult> BusinessUnits(HttpContext context, CancellationToken cancellationToken)
    {
        if (!context.Request.HasFormContentType)
            return Results.BadRequest(new { error = "Передайте файл ключа у полі PrivatePart і пароль у полі Password." });
        var form = await context.Request.ReadFormAsync(cancellationToken);
        // KeyType 1 is not served by this adapter and gets the unimplemented result.
        if (form["KeyType"].ToString() == "1") return LegacyApiEndpoints.Unimplemented(new LegacyApiOperation(context.Request.Path, "POST", "Господарські одиниці за ключем"));
        var privateKey = form.Files.GetFile("PrivatePart") ?? form.Files.GetFile("privatePart");
        var certificateFile = form.Files.GetFile("certificate");
        // Field names are accepted in two spellings: PrivatePart or privatePart, and Password or
        // password.
        var password = form["Password"].ToString();
        if (string.IsNullOrEmpty(password)) password = form["password"].ToString();
        // Each file must be non-empty and at most 8 MiB, and both together at most 8 MiB; a 5 MiB
        // key with a 4 MiB certificate fails with 400 even though each is under the limit. The
        // certificate may be left out.
        if (privateKey is null || privateKey.Length <= 0 || privateKey.Length > 8 * 1024 * 1024 ||
            certificateFile is { Length: <= 0 or > 8 * 1024 * 1024 } ||
            (privateKey.Length + (certificateFile?.Length ?? 0)) > 8 * 1024 * 1024 ||
            string.IsNullOrEmpty(password))
            return Results.BadRequest(new { error = "Вкажіть файл ключа КЕП і пароль; загальний розмір файлів не має перевищувати 8 МБ." });

        // Buffers are sized from the form lengths and filled with ReadExactlyAsync, which throws
        // if a stream ends early.
        var container = new byte[privateKey.Length];
        var certificate = certificateFile is null ? null : new byte[certificateFile.Length];
        await using (var input = privateKey.OpenReadStream()) await input.ReadExactlyAsync(container, cancellationToken);
        if (certificate is not null && certificateFile is not null)
            await using (var input = certificateFile.OpenReadStream()) await input.ReadExactlyAsync(certificate, cancellationToken);
        // The finally block zeroes the key and certificate arrays once the import returns or
        // throws.
        try
        {
            var imported = await fiscal.ImportObjectsAsync(container, password, cancellationToken, certificate);
            // A null import result is answered with 204.
            return imported is null ? Results.NoContent() : Results.Json(imported);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(container);
            if (certificate is not null) CryptographicOperations.ZeroMemory(certificate);
        }
    }

    /// <summary>
    /// Builds the register info view from the locally found register record and its cached
    /// StateJson; a register that is not found gives 409.
    /// </summary>
    IResult Info(HttpContext context)
    {
        var registrar = fiscal.FindRegistrar(Company(context), FiscalNumber(context));
        if (registrar is null) return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "ПРРО ще не отримано з ДПС.");
        // NumberStyles.None accepts digits only, so a stored number with a sign, spaces or
        // separators raises 409.
        if (!long.TryParse(registrar.FiscalNumber, NumberStyles.None, CultureInfo.InvariantCulture, out var fiscalNumber))
            throw new FiscalRequestException(409, "Некоректний фіскальний номер ПРРО.");

        // A blank StateJson gives a null state, and every ReadInfo lookup then yields null.
        var state = string.IsNullOrWhiteSpace(registrar.StateJson) ? null : JsonNode.Parse(registrar.StateJson);
        var now = DpsFiscalProtocol.UkrainianNow();
        // ShiftState 1 is the only value treated as an open shift here.
        var shiftOpen = ReadInfoLong(state, "ShiftState") == 1;
        // The opening time comes from the state first and from the latest stored opening
        // otherwise; with no open shift it stays null and prroOpenShiftTime is null.
        var openingTime = shiftOpen
            ? BrilelorShiftClosureBuilder.ReadOpeningTime(state) ?? store.GetLatestShiftOpeningTime(registrar.Id)
            : null;
        // Running offline time is measured against the same Ukrainian now used for the month key
        // below.
        var offlineSeconds = GetCurrentOfflineSeconds(registrar, now);
        // The month total adds the running offline seconds to the stored month counter only when
        // the stored key equals the current "yyyy-MM". For example, 600 stored seconds in the same
        // month plus a session running 120 seconds gives 720, while a stale key gives 120.
        var offlineMonth = registrar.OfflineMonthKey == now.ToString("yyyy-MM", CultureInfo.InvariantCulture)
            ? registrar.OfflineMonthSeconds + offlineSeconds : offlineSeconds;
        // Cash is calculated only for an open shift; a closed shift reports 0, and
        // CurrentCashBalance can raise 409.
        var cashBalance = shiftOpen ? CurrentCashBalance(registrar, state) : 0m;
        return Results.Json(new
        {
            prroFiscalNumber = fiscalNumber,
            lastFiscalNumber = ReadInfoLong(state, "LastReceiptFiscalNumber"),
            currentTime = now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            isTestingMode = fiscal.IsTestingMode(registrar),
            prroWorkMode = ReadInfoLong(state, "Mode") ?? (registrar.ManualOffline ? 2 : 1),
            prroOpenShiftTime = openingTime is null ? null : DpsFiscalProtocol.ToUkrainianTime(openingTime.Value).ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            cashierName = registrar.CashierName,
            offlineSec = offlineSeconds,
            offlineSecMonth = offlineMonth,
            cashAmount = cashBalance,
            organizationName = ReceiptOrganizationName(registrar),
            pointName = ReceiptPointName(registrar),
            address = registrar.PointAddress,
            tin = ReceiptTin(registrar),
            ipn = registrar.Ipn,
        });
    }

    /// <summary>
    /// Gives the same 409 as Info when the register is not found.
    /// </summary>
    IResult ReceiptHeader(HttpContext context)
    {
        var registrar = fiscal.FindRegistrar(Company(context), FiscalNumber(context));
        if (registrar is null) return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "ПРРО ще не отримано з ДПС.");
        return Results.Json(BuildReceiptHeader(registrar));
    }

    /// <summary>
    /// Header builder also used by ReceiptHeader; it applies the same digit-only fiscal number
    /// check and name fallbacks as Info, so both views show the same identity fields.
    /// </summary>
    internal static LegacyReceiptHeader BuildReceiptHeader(FiscalRegistrarRecord registrar)
    {
        if (!long.TryParse(registrar.FiscalNumber, NumberStyles.None, CultureInfo.InvariantCulture, out var fiscalNumber))
            throw new FiscalRequestException(409, "Некоректний фіскальний номер ПРРО.");
        return new LegacyReceiptHeader(
            fiscalNumber,
            ReceiptOrganizationName(registrar),
            ReceiptPointName(registrar),
            registrar.PointAddress,
            ReceiptTin(registrar),
            registrar.Ipn);
    }

    /// <summary>Prefers explicit receipt tax identifiers while preserving older identity claims as a display fallback.</summary>
    static string ReceiptOrganizationName(FiscalRegistrarRecord registrar) =>
        string.IsNullOrWhiteSpace(registrar.OrganizationName) ? registrar.LegalName : registrar.OrganizationName;

    /// <summary>
    /// A blank or whitespace PointName falls back to RegistrarName.
    /// </summary>
    static string ReceiptPointName(FiscalRegistrarRecord registrar) =>
        string.IsNullOrWhiteSpace(registrar.PointName) ? registrar.RegistrarName : registrar.PointName;

    /// <summary>
    /// A blank or whitespace Tin falls back to TaxId.
    /// </summary>
    static string ReceiptTin(FiscalRegistrarRecord registrar) =>
        string.IsNullOrWhiteSpace(registrar.Tin) ? registrar.TaxId : registrar.Tin;

    /// <summary>
    /// Calculates the registrar's current cash balance from the opening balance, POS totals and cash
    /// movements after the known opening time.
    /// </summary>
    decimal CurrentCashBalance(FiscalRegistrarRecord registrar, JsonNode? state)
    {
        // The opening time decides which documents count, so it is required: the state first, then
        // the store, otherwise 409 rather than a balance over an unknown range.
        var openingTime = BrilelorShiftClosureBuilder.ReadOpeningTime(state);
        if (!openingTime.HasValue)
        {
            var storedTime = store.GetLatestShiftOpeningTime(registrar.Id);
            if (!storedTime.HasValue) throw new FiscalRequestException(409, "Не вдалося визначити час відкриття зміни для підрахунку залишку готівки.");
            openingTime = storedTime.Value;
        }
        try
        {
            // The opening balance is read or created for this exact opening time, and the
            // documents from the opening to the current UTC instant are folded onto it. An
            // InvalidDataException from any of these steps is rethrown as 409 with its message
            // appended.
            var openingBalance = store.GetOrCreateShiftOpeningCashBalance(registrar.Id, openingTime.Value);
            var documents = store.GetShiftCashBalanceDocuments(registrar.Id, openingTime.Value, DateTimeOffset.UtcNow);
            return BrilelorShiftClosureBuilder.CalculateCashBalanceFromDocuments(documents, null, null, false, null, null, openingBalance);
        }
        catch (InvalidDataException ex) { throw new FiscalRequestException(409, "Не вдалося достовірно визначити залишок готівки: " + ex.Message); }
    }

    /// <summary>
    /// Returns one of two shapes chosen by the isNeedToUseConverters query value: converter flags
    /// by default, or raw register counters when it is false. The live state comes from
    /// GetStateAsync, and null from it is 204.
    /// </summary>
    async Task<IResult> GetState(HttpContext context, CancellationToken cancellationToken)
    {
        var raw = context.Request.Query["isNeedToUseConverters"].FirstOrDefault();
        // Only bool.TryParse spellings are allowed, which are true and false in any letter case; 1
        // or yes gives 400, and an absent value means true.
        if (raw is not null && !bool.TryParse(raw, out _))
            return Results.BadRequest(new { error = "Параметр isNeedToUseConverters має бути boolean." });
        var useConverters = raw is null || bool.Parse(raw);
        var companyId = Company(context);
        var fiscalNumber = FiscalNumber(context);
        var state = await fiscal.GetStateAsync(companyId, fiscalNumber, cancellationToken);
        if (state is null) return Results.NoContent();
        // The register must be found locally after the state call, otherwise 409.
        var registrar = fiscal.FindRegistrar(companyId, fiscalNumber) ?? throw new FiscalRequestException(409, "ПРРО не знайдено після отримання його стану.");
        if (useConverters)
        {
            var shiftOpened = ReadInfoLong(state, "ShiftState") == 1;
            var openedAt = shiftOpened ? BrilelorShiftClosureBuilder.ReadOpeningTime(state) ?? store.GetLatestShiftOpeningTime(registrar.Id) : null;
            // A shift counts as overdue when more than 24 hours have passed between its opening
            // instant and the Ukrainian now; exactly 24 hours is not overdue.
            var overdue = openedAt.HasValue && DpsFiscalProtocol.UkrainianNow() - openedAt.Value > TimeSpan.FromHours(24);
            // eInvoicesCanBeCreated and isNeedToLogoutCashier are constants, and
            // notUsePartPaidLogic is the inverse of the company's ignore-offline-chain-limit
            // setting.
            return Results.Json(new { isShiftTimeOver = overdue, eInvoicesCanBeCreated = false, notUsePartPaidLogic = !store.GetIgnoreOfflineChainLimit(registrar.CompanyId), isNeedToUseOfflineMode = registrar.ManualOffline, isNeedToLogoutCashier = true });
        }
        // A GUID register id is rewritten in its dashed "D" form; any other id is sent unchanged.
        var sessionId = Guid.TryParse(registrar.Id, out var sessionGuid) ? sessionGuid.ToString("D") : registrar.Id;
        if (!long.TryParse(registrar.FiscalNumber, NumberStyles.None, CultureInfo.InvariantCulture, out var registrarFiscalNumber))
            throw new FiscalRequestException(409, "Некоректний фіскальний номер ПРРО.");
        // In the raw form only nextNum falls back to a stored register value; the other state
        // counters are null when the state lacks them, and isManualOffline defaults to false.
        return Results.Json(new
        {
            orgnm = sessionId,
            crstshft = ReadInfoLong(state, "ShiftState"),
            rpt_fm_id = registrarFiscalNumber,
            nextNum = ReadInfoLong(state, "NextLocalNum") ?? registrar.NextLocalNumber,
            isManualOffline = ReadInfoBool(state, "OfflineSupported") ?? false,
            offlineSessionId = registrar.OfflineSessionId,
            offlineSeed = registrar.OfflineSeed,
            nextOflNum = ReadInfoLong(state, "OfflineNextLocalNum"),
            actualOffClSessTime = ReadInfoLong(state, "OfflineSessionDuration"),
            offlSessionsSum = ReadInfoLong(state, "OfflineSessionsMonthlyDuration"),
        });
    }

    /// <summary>
    /// Counts seconds only while ManualOffline is set and the stored start parses. The cast
    /// truncates, so 90.7 seconds gives 90, and a start in the future is clamped to 0.
    /// </summary>
    static long GetCurrentOfflineSeconds(FiscalRegistrarRecord registrar, DateTimeOffset now)
        => registrar.ManualOffline && DateTimeOffset.TryParse(registrar.OfflineStartedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var started)
            ? Math.Max(0, (long)(now - started).TotalSeconds) : 0;

    /// <summary>
    /// Property names are matched ignoring case, so ShiftState, shiftState and SHIFTSTATE all match
    /// and the first such property wins. When none matches, the default pair's null Value is
    /// returned, and a state that is not an object gives null.
    /// </summary>
    static JsonNode? ReadInfoValue(JsonNode? state, string name)
    {
        if (state is not JsonObject root) return null;
        return root.FirstOrDefault(property => string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>DPS payloads do not all use one union encoding; accept the common integer spellings explicitly.</summary>
    static long? ReadInfoLong(JsonNode? state, string name)
    {
        // A node that GetValue<long> cannot read, such as the JSON string "42", falls back to
        // parsing its text with invariant culture; "42" then gives 42 and non-numeric text gives
        // null.
        var value = ReadInfoValue(state, name);
        if (value is null) return null;
        try { return value.GetValue<long>(); }
        catch (InvalidOperationException) { return long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null; }
    }

    static bool? ReadInfoBool(JsonNode? state, string name)
    {
        // Uses the same fallback as ReadInfoLong: a string "true" or "false" parses, and anything
        // else yields null.
        var value = ReadInfoValue(state, name);
        if (value is null) return null;
        try { return value.GetValue<bool>(); }
        catch (InvalidOperationException) { return bool.TryParse(value.ToString(), out var parsed) ? parsed : null; }
    }

    static decimal? ReadInfoDecimal(JsonNode? state, string name)
    {
        // Decimal variant; the fallback accepts NumberStyles.Number text such as "1,234.50" with
        // invariant culture.
        var value = ReadInfoValue(state, name);
        if (value is null) return null;
        try { return value.GetValue<decimal>(); }
        catch (InvalidOperationException) { return decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : null; }
    }

    /// <summary>
    /// Both mode routes answer 204 with no body after the fiscal service switches the register.
    /// </summary>
    async Task<IResult> Online(HttpContext context, CancellationToken cancellationToken)
    { await fiscal.SetOnlineAsync(Company(context), FiscalNumber(context), cancellationToken); return Results.NoContent(); }

    async Task<IResult> Offline(HttpContext context, CancellationToken cancellationToken)
    { await fiscal.SetOfflineAsync(Company(context), FiscalNumber(context), cancellationToken); return Results.NoContent(); }

    async Task<IResult> ChangeMode(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        // The body is a bare JSON boolean; true switches online, and false or an empty body
        // switches offline.
        var online = body?.GetValue<bool>() ?? false;
        if (online) await fiscal.SetOnlineAsync(Company(context), FiscalNumber(context), cancellationToken);
        else await fiscal.SetOfflineAsync(Company(context), FiscalNumber(context), cancellationToken);
        return Results.NoContent();
    }

    /// <summary>
    /// The body must be a bare JSON amount such as 150.50, and cashIn selects cash-in or cash-out.
    /// </summary>
    async Task<IResult> Cash(HttpContext context, bool cashIn, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        if (body is null) throw new FiscalRequestException(400, "Вкажіть суму.");
        // The amount must be a bare JSON number; a string or object is a JsonException (400), and
        // no sign check is done here.
        var amount = body.Deserialize<decimal>();
        var result = await fiscal.OperatorCashAsync(Company(context), FiscalNumber(context), amount, cashIn, cancellationToken);
        // DPS provides registrar state, not the legacy OperatorCash totals or cashierLogin. Keep the optional
        // response minimal.
        return Results.Json(new { initialBalance = result.InitialBalance, finalBalance = result.FinalBalance, fiscalNumber = result.FiscalNumber });
    }

    /// <summary>
    /// Builds one FiscalReceiptInput from a POS body and sends it with the chosen subType. Products
    /// and payments are parsed first, totals are compared only for logging, and the text returned
    /// by the fiscal service is passed back as text/plain.
    /// </summary>
    async Task<IResult> Receipt(HttpContext context, int subType, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken) ?? throw new FiscalRequestException(400, "Вкажіть дані чека.");
        var fiscalNumber = body["fiscalNumber"]?.GetValue<string>();
        var companyId = Company(context);
        // Tax codes are company-specific; without a company id the list is empty, so
        // HasExciseLetter finds no excise code and no UKTZED code is demanded.
        var taxCodes = string.IsNullOrWhiteSpace(companyId) ? [] : store.GetCompanyTaxCodes(companyId);
        var products = ReadProducts(body["products"]?.AsArray(), taxCodes);
        var totalAmount = FiscalService.ReadDecimal(body, "totalAmount");
        var noRoundAmount = FiscalService.ReadDecimal(body, "noRoundAmount");
        // roundSum takes precedence over roundAmount when both are sent.
        var roundingAmount = FiscalService.ReadDecimal(body, "roundSum") ?? FiscalService.ReadDecimal(body, "roundAmount");
        var totalDiscount = FiscalService.ReadDecimal(body, "totalDiscount");
        // totalAmount is passed in so ReadPayments can detect payments whose paid amount already
        // excludes change.
        var payments = ReadPayments(body["paymentInfos"]?.AsArray(), totalAmount);
        // The product total uses the discounted NetCost where present, otherwise Cost.
        var productAmount = products.Sum(product => product.NetCost ?? product.Cost);
        var grossProductAmount = products.Sum(product => product.Cost);
        var paymentAmount = payments.Sum(payment => payment.Sum);
        // Mismatches are only logged. The log fires when totalAmount is sent and differs from the
        // product total, noRoundAmount differs from it, a non-zero rounding is present, or
        // payments do not add up; for example, total 100 with products 99.99 and roundSum 0.01
        // logs a calculated rounding of 0.01.
        if (totalAmount is not null && !(totalAmount == productAmount && (noRoundAmount is null || noRoundAmount == productAmount) &&
            (roundingAmount is null || roundingAmount == 0m) && paymentAmount == totalAmount))
            logger.LogInformation("Legacy receipt totals: SubType={SubType} TotalAmount={TotalAmount} NoRoundAmount={NoRoundAmount} RoundAmount={RoundAmount} ProductTotal={ProductTotal} GrossProductTotal={GrossProductTotal} CalculatedRounding={CalculatedRounding} PaymentsTotal={PaymentsTotal} ProductCount={ProductCount} PaymentCount={PaymentCount}",
                subType, totalAmount, noRoundAmount, roundingAmount, productAmount, grossProductAmount, totalAmount - productAmount, paymentAmount, products.Count, payments.Count);
        // The body's fiscalNumber becomes the refund reference only for subType 1 and the storno
        // reference only for subType 5, where the fiscalNumber header is the fallback; other
        // subtypes send both as null. Taxes are built from the parsed products and the company tax
        // codes.
        var receipt = new FiscalReceiptInput(totalAmount, noRoundAmount, roundingAmount, totalDiscount,
            FiscalService.ReadString(body, "comment") ?? FiscalService.ReadString(body, "preFiscalLinesComments"),
            subType == 1 ? fiscalNumber : null,
            subType == 5 ? fiscalNumber ?? context.Request.Headers["fiscalNumber"].ToString() : null,
            (int?)FiscalService.ReadLong(body, "partPayType"), FiscalService.ReadDecimal(body, "partPaySum"),
            FiscalService.ReadDecimal(body, "partPayPercent"), FiscalService.ReadString(body, "prepaymentFiscalNumber"), products, payments,
            FiscalTaxCalculator.Build(products, taxCodes));
        // Subtypes 2 and 4 may carry no products; every other subtype needs at least one, so an
        // empty sale or refund gives 400.
        if (receipt.Products.Count == 0 && subType is not 2 and not 4)
            throw new FiscalRequestException(400, "Чек має містити щонайменше один товар або послугу.");
        // The register number may also come from the body here, because FiscalNumber is given the
        // parsed body.
        return Text(await fiscal.ReceiptAsync(companyId, FiscalNumber(context, body), receipt, subType, cancellationToken));
    }

    /// <summary>
    /// Looks up which earlier receipt a refund's products came from, within the authenticated
    /// cashier's company and register. A request that fails to bind or validate gives 400, and no
    /// match gives 404.
    /// </summary>
    async Task<IResult> FindRefundOrigin(HttpContext context, CancellationToken cancellationToken)
    {
        // Origin searches are scoped by the authenticated cashier, not by caller-supplied route components.
        var cashier = cashierContext.Current ?? throw new InvalidOperationException("Refund origin searches require an authenticated cashier.");
        if (await context.Request.ReadFromJsonAsync<FiscalRefundOriginSearchRequest>(cancellationToken) is not { } request
            || !FiscalRefundOriginSearchRequestValidator.IsValid(request))
            return Results.BadRequest(new { error = "invalid_refund_origin_request" });
        var match = history.FindRefundOrigin(cashier.CompanyId, cashier.FiscalNumber, request.Products);
        return match is null ? Results.NotFound(new { error = "refund_origin_not_found" }) : Results.Json(new RefundOriginSearchResponse(match.FiscalNumber));
    }

    async Task<IResult> Storno(HttpContext context, CancellationToken cancellationToken)
    {
        // Storno needs only the fiscal number of the receipt being cancelled, read from the
        // fiscalNumber header.
        var number = context.Request.Headers["fiscalNumber"].ToString();
        if (string.IsNullOrWhiteSpace(number)) throw new FiscalRequestException(400, "Вкажіть fiscalNumber у заголовку.");
        // The input has no products and no totals and one zero cash payment, with the header value
        // in the same position that Receipt fills for subType 5; it is sent with subType 5.
        var receipt = new FiscalReceiptInput(null, null, null, null, null, null, number, null, null, null, null, [],
            [new FiscalPaymentDraft(0, "Готівка", 0m, null, null)], []);
        return Text(await fiscal.ReceiptAsync(Company(context), FiscalNumber(context), receipt, 5, cancellationToken));
    }

    /// <summary>
    /// Fetches a receipt's bytes through GetCheckAsync and returns them converted to the legacy
    /// JSON shape; null bytes give 204 and a null conversion gives 502.
    /// </summary>
    async Task<IResult> ReceiptDocument(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        // receiptFiscalNumber is required, and its absence is 400 before any fetch.
        var number = FiscalService.ReadFiscalNumber(body, "receiptFiscalNumber")
            ?? throw new FiscalRequestException(400, "Вкажіть фіскальний номер чека.");
        var bytes = await fiscal.GetCheckAsync(Company(context), FiscalNumber(context, body) ?? FiscalService.ReadLong(body, "prroFiscalNumber")?.ToString(CultureInfo.InvariantCulture), number, cancellationToken);
        if (bytes is null) return Results.NoContent();
        // Transcode to the documented Windows JSON shape instead of exposing the #899-centric DPS XML.
        return Results.Json(DpsFiscalProtocol.ToLegacyReceiptJson(bytes) ?? throw new FiscalRequestException(502, "Не вдалося перетворити чек ДПС у JSON."));
    }

    async Task<IResult> ReceiptText(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        var receiptNumber = FiscalService.ReadFiscalNumber(body, "receiptFiscalNumber")
            ?? throw new FiscalRequestException(400, "Вкажіть фіскальний номер чека.");
        // Width rules come from ReceiptTextWidth, so a lineWidth of 16 to 128 wins over
        // paperWidth.
        var paperWidth = ReceiptTextWidth(body);
        // Fetch raw DPS bytes and render printer text locally; DPS's print option is not needed.
        var bytes = await fiscal.GetCheckAsync(Company(context), FiscalNumber(context, body), receiptNumber, cancellationToken, false);
        return bytes is null ? Results.NoContent() : Results.Text(FiscalCheckFormatter.Render(bytes, receiptNumber, paperWidth), "text/plain");
    }

    /// <summary>
    /// The body is a bare JSON number holding the shiftId; an empty body or a negative value gives
    /// 400. A 404 from the report call triggers one history refresh and a retry.
    /// </summary>
    async Task<IResult> ZReport(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken) ?? throw new FiscalRequestException(400, "Вкажіть shiftId зміни.");
        // GetValue<long> needs a numeric body, so a JSON string such as "12" is not accepted here.
        var shiftId = body.GetValue<long>();
        if (shiftId < 0) throw new FiscalRequestException(400, "shiftId не може бути від'ємним.");
        // body is passed as null, so the retry takes its register number from the cashier, the
        // query or the header only.
        var structured = await WithShiftHistoryRefreshAsync(context, null,
            () => fiscal.ShiftZReportJsonAsync(Company(context), FiscalNumber(context), shiftId, cancellationToken), cancellationToken);
        return structured is null ? Results.NoContent() : Results.Json(structured);
    }

    /// <summary>
    /// Opens a shift with DPS and returns one decimal shiftId immediately. Unlike DPS's shiftListAsync,
    /// the legacy Windows service contract cannot represent null here; a successfully opened shift
    /// must never be confused with failed shift-list retrieval.
    /// </summary>
    async Task<IResult> OpenShift(HttpContext context, CancellationToken cancellationToken)
    {
        // Company and register are required up front because the open, the state read and the
        // history fetch all need them; either one absent is 400.
        var companyId = Company(context) ?? throw new FiscalRequestException(400, "Вкажіть ідентифікатор компанії.");
        var fiscalNumber = FiscalNumber(context) ?? throw new FiscalRequestException(400, "Вкажіть фіскальний номер ПРРО.");
        // The returned number is used only to match the opened shift later; when it is blank,
        // matching takes the first open shift instead.
        var openedShiftFiscalNumber = await fiscal.OpenShiftAsync(companyId, fiscalNumber, cancellationToken);
        // Timestamp taken right after the open; the history window is the two days up to it.
        var requestedAt = DateTimeOffset.UtcNow;
        var openedRegistrar = fiscal.FindRegistrar(companyId, fiscalNumber);
        // Manual-offline registers stop here, and ResolveOfflineOpenShiftId yields the stored
        // positive ShiftId or 0.
        if (openedRegistrar?.ManualOffline == true)
        {
            // Offline shifts do not immediately create a DPS history shift. Return the locally open marker
            // instead of entering a tax-server polling loop.
            return Text(ResolveOfflineOpenShiftId(openedRegistrar.StateJson));
        }

        // First attempt is the live register state; a positive ShiftId with ShiftState 1 and a
        // matching opening fiscal number is returned at once.
        var liveShiftId = await ReadOpenShiftIdFromStateAsync(companyId, fiscalNumber, openedShiftFiscalNumber, cancellationToken);
        if (liveShiftId is not null) return Text(liveShiftId);

        // Second attempt imports the last two days of shift history into the store.
        try { await history.FetchShiftsAsync(companyId, fiscalNumber, requestedAt.AddDays(-2), requestedAt, cancellationToken); }
        catch (DpsTransportException ex)
        {
            logger.LogWarning(ex, "Shift opened, but DPS became unavailable before its shiftId was read. FN={FiscalNumber}", fiscalNumber);
            // The shift is already open when DPS drops out here, so the answer falls back to the
            // stored state's shift id or 0 instead of failing the request.
            return Text(ResolveOfflineOpenShiftId(fiscal.FindRegistrar(companyId, fiscalNumber)?.StateJson));
        }
        catch (Exception ex) when (ex is DpsRejectedException or InvalidDataException or JsonException)
        {
            // These history read failures are logged, and the stored shift list is still consulted
            // below.
            logger.LogWarning(ex, "Shift opened, but DPS shift history could not be read. FN={FiscalNumber}", fiscalNumber);
        }

        // Third attempt reads the stored shifts in the same two-day window. ResolveOpenShiftId
        // raises 502 when none yields a usable id, and because 502 is at least 500 the idempotency
        // row is released.
        var shifts = store.ListRegisterShifts(fiscal.OwnerId, companyId, fiscalNumber, requestedAt.AddDays(-2), requestedAt);
        return Text(ResolveOpenShiftId(shifts, openedShiftFiscalNumber));
    }

    /// <summary>
    /// Turns transport and rejection failures of the state read into null so OpenShift can continue
    /// with history; other exceptions propagate.
    /// </summary>
    async Task<string?> ReadOpenShiftIdFromStateAsync(string companyId, string fiscalNumber, string? openedShiftFiscalNumber, CancellationToken cancellationToken)
    {
        try
        {
            var state = await fiscal.GetStateAsync(companyId, fiscalNumber, cancellationToken);
            return ResolveOpenShiftIdFromState(state, openedShiftFiscalNumber);
        }
        catch (DpsTransportException ex)
        {
            logger.LogWarning(ex, "Unable to read the registrar state for the opened shift. FN={FiscalNumber}", fiscalNumber);
            return null;
        }
        catch (DpsRejectedException ex)
        {
            logger.LogWarning(ex, "DPS rejected the registrar state request for the opened shift. FN={FiscalNumber}", fiscalNumber);
            return null;
        }
    }

    /// <summary>
    /// Returns the state's shift id only for ShiftState 1 and a ShiftId above 0. When both the
    /// expected and the state's opening fiscal numbers are non-blank they must be equal; ShiftId 17
    /// with OpenShiftFiscalNum A and expected B gives null, while a blank on either side skips the
    /// check.
    /// </summary>
    internal static string? ResolveOpenShiftIdFromState(JsonNode? state, string? openShiftFiscalNumber)
    {
        var shiftId = FiscalService.ReadLong(state, "ShiftId");
        if (FiscalService.ReadLong(state, "ShiftState") != 1 || shiftId is null || shiftId.Value <= 0) return null;
        var stateOpenShiftFiscalNumber = state?["OpenShiftFiscalNum"]?.ToString();
        if (!string.IsNullOrWhiteSpace(openShiftFiscalNumber) && !string.IsNullOrWhiteSpace(stateOpenShiftFiscalNumber) &&
            stateOpenShiftFiscalNumber != openShiftFiscalNumber)
            return null;
        return shiftId.Value.ToString(CultureInfo.InvariantCulture);
    }

    // Keep the legacy numeric contract for settled shifts while never exposing a dotted close receipt identity as a shiftId.
    internal static string ResolveClosedShiftId(string closeResult) =>
        closeResult.Contains('.', StringComparison.Ordinal) ? "0" : closeResult;

    /// <summary>
    /// A blank state gives "0"; otherwise the same ShiftState 1 and positive ShiftId rule as the
    /// live state applies, with "0" in place of null. Malformed state JSON makes JsonNode.Parse
    /// throw.
    /// </summary>
    internal static string ResolveOfflineOpenShiftId(string? stateJson)
    {
        if (string.IsNullOrWhiteSpace(stateJson)) return "0";
        var state = JsonNode.Parse(stateJson);
        return FiscalService.ReadLong(state, "ShiftState") == 1 &&
            FiscalService.ReadLong(state, "ShiftId") is { } shiftId && shiftId > 0
                ? shiftId.ToString(CultureInfo.InvariantCulture)
                : "0";
    }

    /// <summary>
    /// Non-null wrapper over TryResolveOpenShiftId: no match becomes a 502 FiscalRequestException.
    /// </summary>
    internal static string ResolveOpenShiftId(IReadOnlyList<HistoryShiftRecord> shifts, string? openShiftFiscalNumber) =>
        TryResolveOpenShiftId(shifts, openShiftFiscalNumber) ??
        throw new FiscalRequestException(502, "Зміну відкрито, але не вдалося отримати її shiftId від ДПС. Оновіть історію змін перед повторною спробою.");

    /// <summary>
    /// With an expected opening fiscal number, only an open shift carrying that same number
    /// matches; without one, the first open shift in list order is taken. Its DpsShiftId must parse
    /// as an integer of 0 or more and is reformatted, so "0042" becomes "42".
    /// </summary>
    internal static string? TryResolveOpenShiftId(IReadOnlyList<HistoryShiftRecord> shifts, string? openShiftFiscalNumber)
    {
        var openShift = string.IsNullOrWhiteSpace(openShiftFiscalNumber)
            ? shifts.FirstOrDefault(shift => shift.State == "open")
            : shifts.FirstOrDefault(shift => shift.State == "open" && shift.OpenShiftFiscalNumber == openShiftFiscalNumber);
        return openShift?.DpsShiftId is { Length: > 0 } id &&
            long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0
                ? value.ToString(CultureInfo.InvariantCulture)
                : null;
    }

    /// <summary>
    /// Refetches shift history when the supplied DPS identity was not found locally, then retries once.
    /// The repeated call lets a manual shift-id entry work even when the background scan has not yet
    /// observed that historical shift.
    /// </summary>
    async Task<T> WithShiftHistoryRefreshAsync<T>(HttpContext context, JsonNode? body, Func<Task<T>> action,
        CancellationToken cancellationToken)
    {
        // Only a FiscalRequestException with status 404 triggers the refresh; other statuses and
        // exceptions pass through, and a failure of the second call is not caught.
        try { return await action(); }
        catch (FiscalRequestException ex) when (ex.StatusCode == 404)
        {
            var companyId = Company(context);
            var fiscalNumber = FiscalNumber(context, body);
            // Without a company or register the refresh cannot be scoped, so the original 404 is
            // rethrown unchanged.
            if (companyId is null || fiscalNumber is null) throw;
            var requestedAt = DateTimeOffset.UtcNow;
            // Shift identifiers are registrar-specific and historical manual shifts may be outside the
            // newest DPS page; fetch the last two days of shift history before retrying.
            await history.FetchShiftsAsync(companyId, fiscalNumber, requestedAt.AddDays(-2), requestedAt, cancellationToken);
            return await action();
        }
    }

    /// <summary>
    /// Renders a Z report as text in one of two ways: by shiftId through the structured shift
    /// report, or by the Z report's own fiscal number, using stored shift history for the carried
    /// cash balance.
    /// </summary>
    async Task<IResult> ZText(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        // The width is resolved once and used by both paths.
        var width = ReportTextWidth(body);
        // New Windows clients use the shift id from the same protocol of shift-control/report services.
        if (FiscalService.ReadLong(body, "shiftId") is { } shiftId)
        {
            // Here shiftId is a body property, unlike ZReport where the whole body is the number;
            // negatives are 400, and a 404 refreshes history using the body for the register
            // number.
            if (shiftId < 0) throw new FiscalRequestException(400, "shiftId не може бути від'ємним.");
            var structured = await WithShiftHistoryRefreshAsync(context, body,
                () => fiscal.ShiftZReportTextAsync(Company(context), FiscalNumber(context, body), shiftId, cancellationToken, width), cancellationToken);
            return structured is null ? Results.NoContent() : Results.Text(structured, "text/plain");
        }

        // #899 declares FNNumber/@orderNum in Z/X report request bodies. Accept that String value directly.
        var number = FiscalService.ReadFiscalNumber(body, "fiscalNumber")
            ?? throw new FiscalRequestException(400, "Вкажіть shiftId або фіскальний номер Z-звіту.");
        // Company and register are required because the stored shift lookup below needs both.
        var companyId = Company(context) ?? throw new FiscalRequestException(400, "Вкажіть ідентифікатор компанії.");
        var registrarFiscalNumber = FiscalNumber(context, body) ?? throw new FiscalRequestException(400, "Вкажіть фіскальний номер ПРРО.");
        // Null bytes from the fetch give 204 before any shift lookup.
        var bytes = await fiscal.GetZReportAsync(companyId, registrarFiscalNumber, number, cancellationToken);
        if (bytes is null) return Results.NoContent();
        // The stored shift whose ZReportFiscalNumber equals the requested number supplies the
        // opening time; without such a shift the answer is 409 asking for a history import.
        var shift = store.ListRegisterShifts(fiscal.OwnerId, companyId, registrarFiscalNumber)
            .FirstOrDefault(item => item.ZReportFiscalNumber == number) ?? throw new FiscalRequestException(409, "Імпортуйте історію змін, щоб коректно визначити перенесений залишок готівки для Z-звіту.");
        // AssumeUniversal treats a stored time without an offset as UTC; unparseable text gives
        // the same 409.
        if (!DateTimeOffset.TryParse(shift.OpenedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var shiftOpenedAt))
            throw new FiscalRequestException(409, "Імпортуйте історію змін, щоб коректно визначити перенесений залишок готівки для Z-звіту.");
        // The opening balance and the last receipt are computed for that shift's opening instant,
        // and the receipt search also receives the stored closing time.
        var openingCashBalance = fiscal.ShiftOpeningCashBalance(companyId, registrarFiscalNumber, shiftOpenedAt);
        var lastReceipt = fiscal.ShiftLastReceipt(companyId, registrarFiscalNumber, shiftOpenedAt, shift.ClosedAtUtc);
        return Results.Text(FiscalZReportFormatter.Render(bytes, number, shiftOpenedAt, openingCashBalance, lastReceipt, width), "text/plain");
    }

    /// <summary>
    /// X report text for the current shift: null totals give 204 and a register that is not found
    /// gives 409. Otherwise the totals, register, stored state and report context are rendered at
    /// the current Ukrainian time.
    /// </summary>
    async Task<IResult> XText(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        var companyId = Company(context);
        var fiscalNumber = FiscalNumber(context, body);
        var xReport = await fiscal.CurrentShiftTotalsAsync(companyId, fiscalNumber, cancellationToken);
        if (xReport is null) return Results.NoContent();
        var registrar = fiscal.FindRegistrar(companyId, fiscalNumber) ?? throw new FiscalRequestException(409, "ПРРО не знайдено для формування X-звіту.");
        var state = string.IsNullOrWhiteSpace(registrar.StateJson) ? null : JsonNode.Parse(registrar.StateJson);
        var reportContext = fiscal.CurrentShiftReportContext(companyId, fiscalNumber, xReport, state);
        var report = FiscalZReportFormatter.RenderX(xReport, registrar, state, DpsFiscalProtocol.UkrainianNow(), reportContext.OpeningCashBalance,
            reportContext.OpenedAt, reportContext.LastReceipt, reportContext.ServiceTotals, ReportTextWidth(body));
        return Results.Text(report, "text/plain");
    }

    /// <summary>
    /// Resolves the legacy width request. New Windows clients send `lineWidth`; older callers
    /// send `paperWidth`, where 80 preserves their wide receipt layout.
    /// </summary>
    public static int ReceiptTextWidth(JsonNode? body) =>
        FiscalService.ReadLong(body, "lineWidth") is { } lineWidth and >= 16 and <= 128
            ? (int)lineWidth
            : FiscalService.ReadLong(body, "paperWidth") == 80 ? 80 : 53;

    /// <summary>
    /// Report width delegates to the formatter and reads only lineWidth; paperWidth is not
    /// consulted here, unlike in ReceiptTextWidth.
    /// </summary>
    public static int ReportTextWidth(JsonNode? body) => FiscalZReportFormatter.ResolveWidth(FiscalService.ReadLong(body, "lineWidth"));

    /// <summary>
    /// The period and register are validated before the company check, so a bad period is reported
    /// first.
    /// </summary>
    async Task<IResult> PeriodicReport(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        var (start, end, fiscalNumber) = ReadPeriodicReportRequest(context, body);
        var companyId = Company(context) ?? throw new FiscalRequestException(400, "Вкажіть companyId.");
        return Results.Json(periodicReports.Build(companyId, fiscalNumber, start, end));
    }

    async Task<IResult> PeriodicReportText(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        var (start, end, fiscalNumber) = ReadPeriodicReportRequest(context, body);
        // paperWidth defaults to 53 when absent and is passed to the renderer without a range
        // check.
        var paperWidth = (int)FiscalService.ReadLong(body, "paperWidth").GetValueOrDefault(53);
        var companyId = Company(context) ?? throw new FiscalRequestException(400, "Вкажіть companyId.");
        var report = FiscalPeriodicReportService.RenderText(periodicReports.Build(companyId, fiscalNumber, start, end), paperWidth);
        // The file starts with the UTF-8 byte order mark, ends with the platform newline, and is
        // sent as a download named periodic-report.txt.
        return Results.File([.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(report + Environment.NewLine)],
            "text/plain; charset=utf-8", "periodic-report.txt");
    }

    (DateTimeOffset Start, DateTimeOffset End, string FiscalNumber) ReadPeriodicReportRequest(HttpContext context, JsonNode? body)
    {
        // Both dates are required and parsed with round-trip rules.
        var start = ReadDate(body, "startDate") ?? throw new FiscalRequestException(400, "Вкажіть startDate.");
        var end = ReadDate(body, "endDate") ?? throw new FiscalRequestException(400, "Вкажіть endDate.");
        // A start after the end, or a span longer than 366 days, is 400; exactly 366 days passes,
        // and 366 days plus one second fails.
        if (start > end || end - start > TimeSpan.FromDays(366)) throw new FiscalRequestException(400, "Період має бути коректним і не перевищувати 12 місяців.");
        var fiscalNumber = FiscalNumber(context, body) ?? throw new FiscalRequestException(400, "Вкажіть registrarFiscalNumber.");
        return (start, end, fiscalNumber);
    }

    /// <summary>
    /// Lists receipts of the authenticated cashier's register only. The filter decides whether that
    /// register is included at all, and when it is not the reply holds an empty list with a total
    /// of 0.
    /// </summary>
    async Task<IResult> Filter(HttpContext context, bool v2, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        var request = LegacyReceiptFilter.Parse(body);
        // The null-forgiving read relies on HandleAsync having set the cashier before Route runs.
        var cashier = cashierContext.Current!;
        IReadOnlyList<LegacyRegisterDocument> documents = Array.Empty<LegacyRegisterDocument>();
        var totalCount = 0;
        if (LegacyReceiptFilter.IncludesCashierRegister(request, cashier.CompanyId, cashier.FiscalNumber))
            (documents, totalCount) = store.ListRegisterDocumentsByFilter(cashier.OwnerIdentityId, cashier.CompanyId, cashier.FiscalNumber,
                request.FromInstant, request.ToInstant, request.FiscalNumberPart, request.DocumentTypes,
                request.OnlyFiscalDocuments, request.Skip, request.Take);
        // The local current date is handed to the mapper for every document in the page.
        var today = DateTime.Today;
        // v2 adds each document's storno flag and whether its delivery status is exactly
        // "revoked"; v1 carries only the mapped entries.
        var result = v2
            ? LegacyReceiptFilter.BuildV2(request, documents.Select(item => (
                LegacyRegistrarEntryMapper.Map(item, today),
                item.Storned,
                string.Equals(item.DeliveryStatus, "revoked", StringComparison.Ordinal))).ToList(), totalCount)
            : LegacyReceiptFilter.BuildV1(documents.Select(item => LegacyRegistrarEntryMapper.Map(item, today)).ToList(), totalCount);
        // The filter serializes the result itself, and it is sent as JSON text with an explicit
        // charset.
        return Results.Text(LegacyReceiptFilter.Serialize(result), "application/json; charset=utf-8");
    }

    /// <summary>
    /// Loads shifts from dateStart to dateEnd, where dateEnd defaults to the current Ukrainian
    /// time. The register number is read only as a numeric fiscalNumber from the body, and null
    /// shift data gives 204.
    /// </summary>
    async Task<IResult> Restore(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        var from = ReadDate(body, "dateStart") ?? throw new FiscalRequestException(400, "Вкажіть dateStart.");
        var to = ReadDate(body, "dateEnd") ?? DpsFiscalProtocol.UkrainianNow();
        var shifts = await fiscal.ShiftsAsync(Company(context), FiscalService.ReadLong(body, "fiscalNumber")?.ToString(CultureInfo.InvariantCulture), from, to, cancellationToken);
        return shifts is null ? Results.NoContent() : Results.Json(shifts);
    }

    /// <summary>
    /// Live state for a numeric fiscalNumberPrro from the body, with 204 on null.
    /// </summary>
    async Task<IResult> SupportState(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        return await JsonOrNoContent(await fiscal.GetStateAsync(Company(context), FiscalService.ReadLong(body, "fiscalNumberPrro")?.ToString(CultureInfo.InvariantCulture), cancellationToken));
    }

    IResult StoredState(HttpContext context)
    {
        // FindRegistrar gets a null fiscal number, so the register comes from the company alone.
        var state = fiscal.FindRegistrar(Company(context), null)?.StateJson;
        // Stored state text is returned as is with a JSON content type, and a blank state gives
        // 204.
        return string.IsNullOrWhiteSpace(state) ? Results.NoContent() : Results.Text(state, "application/json");
    }

    /// <summary>
    /// The window is the last 31 days up to the current UTC time, and the body supplies only the
    /// register number.
    /// </summary>
    async Task<IResult> SupportShifts(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        // Support asks can pull up to a month without parsing local receipt XML.
        return await JsonOrNoContent(await fiscal.ShiftsAsync(Company(context), FiscalService.ReadLong(body, "fiscalNumber")?.ToString(CultureInfo.InvariantCulture), DateTimeOffset.UtcNow.AddDays(-31), DateTimeOffset.UtcNow, cancellationToken));
    }

    /// <summary>
    /// The register holds at most one offline session, so the array has zero or one entry, and
    /// isNotClosedSession mirrors ManualOffline.
    /// </summary>
    IResult OfflineSessions(HttpContext context)
    {
        var registrar = fiscal.FindRegistrar(Company(context), null);
        return registrar?.OfflineSessionId is null
            ? Results.Json(Array.Empty<object>())
            : Results.Json(new[] { new { offlineSessionNumber = registrar.OfflineSessionId, startDateTime = registrar.OfflineStartedAtUtc, offlineChainStartDateTime = registrar.OfflineChainStartedAtUtc, isNotClosedSession = registrar.ManualOffline } });
    }

    /// <summary>
    /// orderTaxNum is passed with a null register number, and the raw receipt XML is returned
    /// without conversion.
    /// </summary>
    async Task<IResult> SupportSearch(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        var number = FiscalService.ReadString(body, "orderTaxNum") ?? throw new FiscalRequestException(400, "Вкажіть фіскальний номер.");
        var bytes = await fiscal.GetCheckAsync(Company(context), null, number, cancellationToken, false);
        return bytes is null ? Results.NoContent() : Results.Bytes(bytes, "application/xml");
    }

    /// <summary>
    /// Shared by GetReceiptByFiscalNumber and Get: it takes a string fiscalNumber and an optional
    /// numeric fiscalPrroNumber and returns raw XML.
    /// </summary>
    async Task<IResult> SupportReceipt(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        var number = FiscalService.ReadString(body, "fiscalNumber") ?? throw new FiscalRequestException(400, "Вкажіть фіскальний номер.");
        var bytes = await fiscal.GetCheckAsync(Company(context), FiscalService.ReadLong(body, "fiscalPrroNumber")?.ToString(CultureInfo.InvariantCulture), number, cancellationToken, false);
        return bytes is null ? Results.NoContent() : Results.Bytes(bytes, "application/xml");
    }

    /// <summary>
    /// Pages local documents with skip defaulting to 0 and take defaulting to 50; the long values
    /// are cast to int.
    /// </summary>
    async Task<IResult> SupportFilter(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        // Support tooling remains local and does not perform DPS key-scoped operations.
        return Results.Json(fiscal.ListLocalDocuments(Company(context), FiscalService.ReadString(body, "fiscalNumberPRRO"), null, null, (int)FiscalService.ReadLong(body, "skip").GetValueOrDefault(), (int)FiscalService.ReadLong(body, "take").GetValueOrDefault(50)));
    }

    /// <summary>
    /// Counts local documents, optionally only those flagged by onlyNotUploaded.
    /// </summary>
    async Task<IResult> SupportCount(HttpContext context, CancellationToken cancellationToken)
    {
        var body = await Body(context, cancellationToken);
        return Results.Json(fiscal.CountLocalDocuments(Company(context), FiscalService.ReadString(body, "fiscalNumberPRRO"), FiscalService.ReadBool(body, "onlyNotUploaded")));
    }

    /// <summary>
    /// Returns the calling cashier's certificate validity for viewer compatibility, taken only from the
    /// stored certificate expiry of the authenticated cashier.
    /// </summary>
    IResult CertificateState(CashierLoginRecord cashier)
    {
        // The expiry text must match one of two invariant formats, with or without seconds;
        // anything else, including a null value, gives 409.
        var expiresAtText = store.GetCashierCertificateExpiresAt(cashier.UserId);
        if (!DateTime.TryParseExact(expiresAtText, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiresAt))
            return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Дані сертифіката касира недоступні.");
        // certDateEnd is written in a T-separated form without an offset.
        return Results.Json(new
        {
            userName = cashier.UserId,
            userFullName = cashier.HolderName,
            certDateEnd = expiresAt.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
        });
    }

    /// <summary>
    /// Plain-text helper for shift ids and receipt results.
    /// </summary>
    static IResult Text(string text) => Results.Text(text, "text/plain");

    /// <summary>
    /// Wrapped in a Task so switch arms can await it like the asynchronous handlers.
    /// </summary>
    static Task<IResult> JsonOrNoContent(JsonNode? node) => Task.FromResult(node is null ? Results.NoContent() : Results.Json(node));

    /// <summary>
    /// The company id prefers the authenticated cashier and falls back to the companyId query
    /// value.
    /// </summary>
    string? Company(HttpContext context) => cashierContext.Current?.CompanyId ?? context.Request.Query["companyId"].FirstOrDefault();
    /// <summary>
    /// The register number is the first non-null value from: the cashier, the fiscalNumber query,
    /// the fiscalNumber header, a string body fiscalNumber, a numeric prroFiscalNumber, a numeric
    /// registrarFiscalNumber, a string fiscalNumberPRRO, then the first registrarFiscalNumbers
    /// element. With a cashier present, the caller's values are never consulted.
    /// </summary>
    string? FiscalNumber(HttpContext context, JsonNode? body = null)
        => cashierContext.Current?.FiscalNumber ?? context.Request.Query["fiscalNumber"].FirstOrDefault()
            ?? context.Request.Headers["fiscalNumber"].FirstOrDefault()
            ?? FiscalService.ReadString(body, "fiscalNumber") ?? FiscalService.ReadLong(body, "prroFiscalNumber")?.ToString(CultureInfo.InvariantCulture)
            ?? FiscalService.ReadLong(body, "registrarFiscalNumber")?.ToString(CultureInfo.InvariantCulture)
            ?? FiscalService.ReadString(body, "fiscalNumberPRRO") ?? FirstFiscal(body);

    /// <summary>
    /// The scheme match ignores case, so bearer and Bearer both work; any other scheme or an
    /// unparseable header gives null.
    /// </summary>
    static string? GetBearerToken(HttpContext context)
    {
        return AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var authorization)
            && string.Equals(authorization.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
                ? authorization.Parameter
                : null;
    }

    /// <summary>
    /// Takes the first array element's text and strips surrounding quotes; an empty or absent array
    /// gives null.
    /// </summary>
    static string? FirstFiscal(JsonNode? body)
    {
        var array = body?["registrarFiscalNumbers"]?.AsArray();
        return array is { Count: > 0 } ? array[0]?.ToString().Trim('"') : null;
    }

    /// <summary>
    /// Returns the body as a JsonNode or null. A content type naming JSON is always read, a
    /// non-JSON content type gives null, and with no content type the body is read only when
    /// ContentLength is positive.
    /// </summary>
    static async Task<JsonNode?> Body(HttpContext context, CancellationToken cancellationToken)
    {
        // Avoid binder exceptions when the generated API sends an empty body where one key/order number is optional.
        if (context.Request.ContentLength is 0 or null || context.Request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == false && context.Request.ContentType is not null)
            if (context.Request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) != true) return null;
        // Buffering and the rewind after reading let the same stream be read more than once, after
        // the idempotency hash and across helpers.
        context.Request.EnableBuffering();
        using var reader = new StreamReader(context.Request.Body, leaveOpen: true);
        var source = await reader.ReadToEndAsync(cancellationToken);
        context.Request.Body.Position = 0;
        // Whitespace-only text gives null; invalid JSON throws JsonException, which Route and
        // LoginAsync answer with 400.
        return string.IsNullOrWhiteSpace(source) ? null : JsonNode.Parse(source);
    }

    /// <summary>
    /// Absent or unparseable dates give null, which callers turn into 400 or a default.
    /// </summary>
    static DateTimeOffset? ReadDate(JsonNode? body, string name)
    { return DateTimeOffset.TryParse(FiscalService.ReadString(body, name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : null; }

    /// <summary>
    /// Turns the products array into drafts in order and rejects the whole receipt with 400 on the
    /// first invalid product; a null array gives an empty list.
    /// </summary>
    internal static List<FiscalProductDraft> ReadProducts(JsonArray? products, IReadOnlyList<TaxCodeRecord> taxCodes)
    {
        var result = new List<FiscalProductDraft>();
        foreach (var item in products ?? [])
        {
            var name = FiscalService.ReadString(item, "name");
            if (string.IsNullOrWhiteSpace(name)) throw new FiscalRequestException(400, "Кожен товар має містити назву.");
            IReadOnlyList<string>? exciseLabels = null;
            // exciseLabels is optional, but when present it must be an array of strings. Blank
            // labels are skipped after trimming, and an array of only blanks leaves the labels
            // null.
            if (item?["exciseLabels"] is { } rawExciseLabels)
            {
                if (rawExciseLabels is not JsonArray labelArray)
                    throw new FiscalRequestException(400, "Акцизні марки мають бути масивом рядків.");
                var labels = new List<string>();
                foreach (var rawLabel in labelArray)
                {
                    if (rawLabel is not JsonValue value || !value.TryGetValue<string>(out var exciseLabel))
                        throw new FiscalRequestException(400, "Акцизні марки мають бути рядками.");
                    var normalized = exciseLabel.Trim();
                    if (normalized.Length == 0) continue;
                    // Rejecting an oversized legal label is safer than truncating it and losing the customer's fiscal proof.
                    if (normalized.Length > 64)
                        throw new FiscalRequestException(400, "Серія та номер акцизної марки не може перевищувати 64 символи.");
                    if (!IsValidXmlText(normalized))
                        throw new FiscalRequestException(400, "Серія та номер акцизної марки містять недопустимі символи.");
                    labels.Add(normalized);
                }
                if (labels.Count > 0) exciseLabels = labels;
            }
            // Defaults are quantity 1 and price 0 when the fields are absent.
            var quantity = FiscalService.ReadDecimal(item, "quantity") ?? 1m;
            var price = FiscalService.ReadDecimal(item, "price") ?? 0m;
            // The gross amount prefers totalPriceWithoutDiscount, then fullPrice, then price times
            // quantity rounded to 2 places away from zero; for example 3 × 0.335 = 1.005 gives
            // 1.01.
            var original = FiscalService.ReadDecimal(item, "totalPriceWithoutDiscount") ??
                           FiscalService.ReadDecimal(item, "fullPrice") ?? Math.Round(price * quantity, 2, MidpointRounding.AwayFromZero);
            // The charged cost prefers totalPrice, then cost, and otherwise equals the gross
            // amount.
            var cost = FiscalService.ReadDecimal(item, "totalPrice") ?? FiscalService.ReadDecimal(item, "cost") ?? original;
            // UKTZED is accepted as text or as a JSON number and trimmed, and a blank value
            // becomes null.
            var rawUktzed = FiscalService.ReadString(item, "uktzed") ?? FiscalService.ReadLong(item, "uktzed")?.ToString(CultureInfo.InvariantCulture);
            var uktzed = string.IsNullOrWhiteSpace(rawUktzed) ? null : rawUktzed.Trim();
            if (string.IsNullOrEmpty(uktzed)) uktzed = null;
            // Older POS callers use a display name instead of the configured super-group code; normalize it
            // to the official letter(s) before deciding whether the mandatory excise binding applies.
            var taxLetters = TaxLetterResolver.Resolve(FiscalService.ReadString(item, "taxLetters") ?? FiscalService.ReadString(item, "taxGroup"), taxCodes);
            // A product whose resolved letters include an excise tax code must carry a UKTZED
            // code, otherwise 400 naming the product.
            if (uktzed is null && HasExciseLetter(taxLetters, taxCodes))
                throw new FiscalRequestException(400, $"Для підакцизного товару «{name}» обов'язково вказати код УКТЗЕД.");
            // The product code is the string code or, failing that, the numeric id as text.
            result.Add(new FiscalProductDraft(FiscalService.ReadString(item, "code") ?? FiscalService.ReadLong(item, "id")?.ToString(CultureInfo.InvariantCulture),
                FiscalService.ReadString(item, "barcode"), uktzed,
                name, quantity, price, original, taxLetters, cost, exciseLabels));
        }
        return result;
    }

    /// <summary>
    /// Each character of the letters string is compared with the Letter of every excise tax code;
    /// letters "AE" match when E is an excise letter.
    /// </summary>
    static bool HasExciseLetter(string? letters, IReadOnlyList<TaxCodeRecord> taxCodes) =>
        !string.IsNullOrEmpty(letters) && letters.Any(letter =>
            taxCodes.Any(code => code.Type == "excise" && code.Letter == letter.ToString()));

    /// <summary>
    /// Converts a legacy/POS payment array into checked DPS payment drafts.
    /// When <paramref name="totalAmount"/> is supplied and the paid amounts already equal it while the
    /// change is reported separately, the paid amount is kept as the payment sum and the tendered amount
    /// is restored by adding the change. Other payments keep paid minus change.
    /// </summary>
    public static List<FiscalPaymentDraft> ReadPayments(JsonArray? payments, decimal? totalAmount = null)
    {
        // Rows are collected first because the change handling depends on totals across all
        // payments.
        var raw = new List<(int Code, string Name, decimal? Paid, decimal? Give, string? PosTransactionNumber)>();
        foreach (var item in payments ?? [])
        {
            // The payment code comes from paymentType, then type, defaulting to 0. The name comes
            // from paymentFormName, then name, then the default for the code, and is normalized
            // for that code.
            var code = (int)(FiscalService.ReadLong(item, "paymentType") ?? FiscalService.ReadLong(item, "type") ?? 0);
            var name = FiscalPaymentForms.NormalizeName(code, FiscalService.ReadString(item, "paymentFormName") ?? FiscalService.ReadString(item, "name") ?? DefaultPaymentName(code));
            var posTransactionNumber = FiscalService.ReadString(item, "posTransactionNumber")?.Trim();
            if (string.IsNullOrEmpty(posTransactionNumber)) posTransactionNumber = null;
            else
            {
                // A POS transaction number is trimmed, and a blank one becomes null; one longer
                // than 128 characters or containing non-XML characters gives 400.
                if (posTransactionNumber.Length > 128)
                    throw new FiscalRequestException(400, "Номер POS-транзакції не може перевищувати 128 символів.");
                if (!IsValidXmlText(posTransactionNumber))
                    throw new FiscalRequestException(400, "Номер POS-транзакції містить недопустимі символи.");
            }
            // The paid amount is read from paid or totalPay, and the change from payOut.
            raw.Add((code, name, FiscalService.ReadDecimal(item, "paid") ?? FiscalService.ReadDecimal(item, "totalPay"), FiscalService.ReadDecimal(item, "payOut"), posTransactionNumber));
        }

        var paymentTotal = raw.Sum(row => row.Paid.GetValueOrDefault() - row.Give.GetValueOrDefault());
        var paidTotal = raw.Sum(row => row.Paid.GetValueOrDefault());
        // With totalAmount 100, paid 100 and payOut 20 give a net 80 that differs from 100 while
        // the paid total equals it, so the draft gets sum 100, paid 120 and change 20. With
        // totalAmount 80 the same row matches the net total and becomes sum 80, paid 100, change
        // 20. A null total never takes the first branch.
        var paidExcludesChange = totalAmount is not null && paymentTotal != totalAmount && paidTotal == totalAmount;
        return raw.Select(row => paidExcludesChange
            ? new FiscalPaymentDraft(row.Code, row.Name, row.Paid.GetValueOrDefault(), row.Paid + row.Give.GetValueOrDefault(), row.Give, row.PosTransactionNumber)
            : new FiscalPaymentDraft(row.Code, row.Name, row.Paid.GetValueOrDefault() - row.Give.GetValueOrDefault(), row.Paid, row.Give, row.PosTransactionNumber)).ToList();
    }

    /// <summary>
    /// Fiscal receipt text is XML character data even where the older POS product accepted private control bytes.
    /// XmlConvert also rejects unpaired surrogates.
    /// </summary>
    static bool IsValidXmlText(string value)
    {
        // VerifyXmlChars throws XmlException on the first character outside the XML character
        // range, and the catch turns that into false.
        try { System.Xml.XmlConvert.VerifyXmlChars(value); return true; }
        catch (System.Xml.XmlException) { return false; }
    }

    /// <summary>
    /// Used only when no name was sent; codes 0 to 3 have built-in names, and any other code
    /// without a name gives 400.
    /// </summary>
    static string DefaultPaymentName(int code) => code switch
    {
        0 => "Готівка",
        1 => "Безготівкова",
        2 => "Попередня оплата",
        3 => "Кредит",
        _ => throw new FiscalRequestException(400, "Вкажіть назву форми оплати."),
    };

    /// <summary>
    /// Status, content type and bytes of a rendered IResult, as kept in an idempotency row.
    /// </summary>
    sealed record CapturedLegacyResult(int StatusCode, string? ContentType, byte[] Body);
}
