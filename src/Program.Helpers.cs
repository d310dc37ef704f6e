/*
 * Static helpers for the local web host: input checks, a relay to the account service whose
 * replies are rewritten into Ukrainian user messages, a login that turns the service's session
 * reply into a local cookie session, lookups of fiscal documents through the history service and
 * renderer, and mapping of fiscal and tax-code exceptions to HTTP results. PostAuthRequestAsync
 * and LoginAsync both send error replies through RewriteAuthResponse and turn transport failures
 * and non-caller cancellations into 503 with code AUTH_SERVICE_UNAVAILABLE. The error mappers
 * rethrow exceptions they do not list, so callers can test IsFiscalError before calling
 * ToFiscalErrorResult.
 */
using Brilelor.Windows.Infrastructure;
using Microsoft.AspNetCore.StaticFiles;
using Serilog;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

public partial class Program
{
    /// <summary>
    /// Null or whitespace fails first; the 254-character cap is checked on the untrimmed string
    /// before the data-annotation email check runs.
    /// </summary>
    internal static bool IsValidEmail(string? email) => !string.IsNullOrWhiteSpace(email) && email.Length <= 254 && new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email);
    /// <summary>
    /// The 100-character cap counts the raw string, including surrounding spaces; whitespace-only
    /// input fails.
    /// </summary>
    internal static bool IsValidShortText(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 100;

    /// <summary>
    /// Relays any JSON request to the account service and passes its status code straight back; the
    /// body always goes through RewriteAuthResponse, so even a non-JSON reply leaves as a JSON
    /// object.
    /// </summary>
    internal static async Task<Microsoft.AspNetCore.Http.IResult> PostAuthRequestAsync(HttpClient client, string path, object request, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.PostAsJsonAsync(path, request, cancellationToken);
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            return Microsoft.AspNetCore.Http.Results.Content(RewriteAuthResponse(content, response.StatusCode, path), "application/json; charset=utf-8", null, (int)response.StatusCode);
        }
        catch (HttpRequestException)
        {
            return Microsoft.AspNetCore.Http.Results.Json(new { error = "Сервіс облікових записів тимчасово недоступний. Спробуйте пізніше.", code = "AUTH_SERVICE_UNAVAILABLE" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Microsoft.AspNetCore.Http.Results.Json(new { error = "Сервіс облікових записів тимчасово недоступний. Спробуйте пізніше.", code = "AUTH_SERVICE_UNAVAILABLE" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Logs in through the account service and, only after every check passes, replaces any
    /// existing local session with a new one and sets its cookie. The steps are remote call, status
    /// check, clock check, payload check, dropping the old session, then creating the new one.
    /// </summary>
    internal static async Task<Microsoft.AspNetCore.Http.IResult> LoginAsync(HttpClient client, AuthLoginRequest login, Microsoft.AspNetCore.Http.HttpContext context, LocalAccountSessionManager sessions)
    {
        try
        {
            using var response = await client.PostAsJsonAsync("login", login, context.RequestAborted);
            var content = await response.Content.ReadAsStringAsync(context.RequestAborted);
            // A failed login is relayed with its status and a rewritten message; no session is
            // touched.
            if (!response.IsSuccessStatusCode)
            {
                return Microsoft.AspNetCore.Http.Results.Content(RewriteAuthResponse(content, response.StatusCode, "login"), "application/json; charset=utf-8", null, (int)response.StatusCode);
            }
            // The clock is checked locally before the cookie is set.
            if (AuthClockSkewDetector.IsClockSkewed(DateTimeOffset.UtcNow, response.Headers.Date))
            {
                // A clock mismatch stops the login with 409 before any local session is created.
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Можлива розбіжність системного часу. Перевірте, що на комп’ютері ввімкнено автоматичне встановлення часу та синхронізацію, а потім спробуйте увійти ще раз.", code = "AUTH_CLOCK_SKEW" }, statusCode: StatusCodes.Status409Conflict);
            }
            // Malformed JSON throws JsonException here and is answered with 502 by the catch
            // below.
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;

            // Every field must be present with the right kind: a non-blank string accessToken, an
            // expiresAt string that DateTimeOffset.TryParse accepts, and a user object with a
            // non-blank string id. The access token is only checked for presence; it is not passed
            // to the session or returned.
            if (!root.TryGetProperty("accessToken", out var accessToken) || accessToken.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(accessToken.GetString()) ||
                !root.TryGetProperty("expiresAt", out var expires) || expires.ValueKind != JsonValueKind.String ||
                !DateTimeOffset.TryParse(expires.GetString(), out var expiresAt) ||
                !root.TryGetProperty("user", out var user) || user.ValueKind != JsonValueKind.Object ||
                !user.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(id.GetString()))
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Сервіс облікових записів повернув некоректні дані сеансу.", code = "INVALID_AUTH_RESPONSE" }, statusCode: StatusCodes.Status502BadGateway);
            }

            // The service reply may lack an email address; the local session then keeps the address
            // the user signed in with.
            var email = user.TryGetProperty("email", out var emailProperty) && emailProperty.ValueKind == JsonValueKind.String && IsValidEmail(emailProperty.GetString()) ? emailProperty.GetString()! : login.Email;
            // The fallback login.Email can itself be invalid, so the chosen address is checked
            // again and a bad one yields 502.
            if (!IsValidEmail(email))
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "Сервіс облікових записів повернув некоректну адресу електронної пошти.", code = "INVALID_AUTH_RESPONSE" }, statusCode: StatusCodes.Status502BadGateway);
            }
            email = email.Trim().ToLowerInvariant();
            // Name stays null when it is missing or not a string.
            var name = user.TryGetProperty("name", out var nameProperty) && nameProperty.ValueKind == JsonValueKind.String ? nameProperty.GetString() : null;

            // Any session named by the incoming cookie is ended first, so one browser never holds
            // two live sessions.
            sessions.Logout(context.Request.Cookies[LocalAccountSessionManager.CookieName]);
            var (accessCookie, session) = sessions.Create(id.GetString()!, email, name, expiresAt);
            // The cookie is hidden from scripts, sent only to same-site requests, marked Secure
            // only when the request came over HTTPS, and expires with the session.
            context.Response.Cookies.Append(LocalAccountSessionManager.CookieName, accessCookie, new()
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Secure = context.Request.IsHttps,
                IsEssential = true,
                Expires = session.ExpiresAtUtc,
                Path = "/"
            });
            // Keeps the session reply out of any cache.
            context.Response.Headers.CacheControl = "no-store";
            // The body is built from the stored session, not from the service reply.
            return Microsoft.AspNetCore.Http.Results.Ok(new
            {
                user = new
                {
                    id = session.UserId,
                    email = session.Email,
                    name = session.Name
                },
                expiresAt = session.ExpiresAtUtc
            });
        }
        catch (HttpRequestException)
        {
            return Microsoft.AspNetCore.Http.Results.Json(new { error = "Сервіс облікових записів тимчасово недоступний. Спробуйте пізніше.", code = "AUTH_SERVICE_UNAVAILABLE" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (OperationCanceledException) when (!context.RequestAborted.IsCancellationRequested)
        {
            // Same filter as in PostAuthRequestAsync: an aborted client request still propagates.
            return Microsoft.AspNetCore.Http.Results.Json(new { error = "Сервіс облікових записів тимчасово недоступний. Спробуйте пізніше.", code = "AUTH_SERVICE_UNAVAILABLE" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (JsonException)
        {
            // Raised by JsonDocument.Parse when the service reply is not valid JSON.
            return Microsoft.AspNetCore.Http.Results.Json(new { error = "Сервіс облікових записів повернув некоректну відповідь під час входу.", code = "INVALID_AUTH_RESPONSE" }, statusCode: StatusCodes.Status502BadGateway);
        }
        catch (ArgumentOutOfRangeException)
        {
            // This catch must stay above the ArgumentException one, because
            // ArgumentOutOfRangeException derives from it; otherwise an out-of-range session time
            // would be reported as bad account data instead of clock skew.
            return Microsoft.AspNetCore.Http.Results.Json(new { error = "Не вдалося перевірити строк дії сеансу. Можлива розбіжність системного часу: перевірте автоматичне встановлення часу та синхронізацію на комп’ютері.", code = "AUTH_CLOCK_SKEW" }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (ArgumentException)
        {
            return Microsoft.AspNetCore.Http.Results.Json(new { error = "Сервіс облікових записів повернув некоректні дані облікового запису.", code = "INVALID_AUTH_RESPONSE" }, statusCode: StatusCodes.Status502BadGateway);
        }
    }

    /// <summary>
    /// Parses the service body as a JSON object, replaces its wording with fixed Ukrainian text and
    /// serializes it again, leaving every other property untouched. For example, a 401 body
    /// {"message":"x","detail":"y"} keeps "detail", has "message" replaced by the wrong
    /// email-or-password text, and gains an "error" property with the same text.
    /// </summary>
    internal static string RewriteAuthResponse(string content, System.Net.HttpStatusCode statusCode, string path)
    {
        System.Text.Json.Nodes.JsonObject? map;
        // Invalid JSON, a JSON array or a JSON null all fall back to an empty object, so the
        // caller always gets an object.
        try { map = System.Text.Json.Nodes.JsonNode.Parse(content) as System.Text.Json.Nodes.JsonObject ?? new(); }
        catch (JsonException) { map = new(); }
        if ((int)statusCode >= StatusCodes.Status400BadRequest)
        {
            // The user gets an actionable message; the technical detail stays only in the status code.
            var text = statusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "Неправильна електронна пошта або пароль.",
                System.Net.HttpStatusCode.NotFound => "Обліковий запис із такою електронною поштою не знайдено.",
                System.Net.HttpStatusCode.Conflict => "Обліковий запис із такою електронною поштою вже існує.",
                System.Net.HttpStatusCode.TooManyRequests => "Забагато спроб. Спробуйте пізніше.",
                System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.UnprocessableEntity => "Перевірте правильність введених даних.",
                >= System.Net.HttpStatusCode.InternalServerError => "Сервіс облікових записів тимчасово недоступний. Спробуйте пізніше.",
                _ => "Не вдалося виконати запит до сервісу облікових записів."
            };
            // Error text is always added; a "message" is only overwritten when the service sent
            // one, so both stay identical.
            map["error"] = text;
            if (map.ContainsKey("message")) map["message"] = text;
        }
        else if (map.ContainsKey("message"))
        {
            // On success only the path decides the text: "register" gets the activation notice and
            // any other path gets the password-reset notice.
            map["message"] = path == "register"
                ? "Реєстрацію створено. Перевірте пошту, щоб активувати обліковий запис."
                : "Якщо адресу зареєстровано, на неї надійдуть інструкції зі скидання пароля.";
        }
        return map.ToJsonString();
    }

    /// <summary>
    /// Both bounds absent passes; both present must be ordered and span at most 366 days. A span of
    /// exactly 366 days passes, 367 fails, and only one bound set fails.
    /// </summary>
    internal static bool IsValidDateRange(DateTimeOffset? from, DateTimeOffset? to) => !from.HasValue && !to.HasValue ||
        from.HasValue && to.HasValue && from <= to && to.Value - from.Value <= TimeSpan.FromDays(366);

    /// <summary>
    /// Matching is exact and case-sensitive; null and the empty string are accepted too.
    /// </summary>
    internal static bool IsValidDocumentType(string? documentType) => documentType is null or "cash-in" or "cash-out" or "sale" or "refund" or "open-shift" or "close-shift" or "";
    /// <summary>
    /// Null, empty or whitespace passes; otherwise every character must be an ASCII letter or
    /// digit, so "AB12" passes and "AB-12" fails.
    /// </summary>
    internal static bool IsValidSearch(string? search) => string.IsNullOrWhiteSpace(search) || search.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// A record owned by another owner or company is reported as absent, the same as a missing one.
    /// </summary>
    internal static CashierLoginRecord? FindCashierLoginRecord(LocalDataStore store, string ownerIdentityId, string companyId, string userId)
    {
        var record = store.GetCashierLoginRecord(userId);
        return record != null && record.OwnerIdentityId == ownerIdentityId && record.CompanyId == companyId ? record : null;
    }

    /// <summary>
    /// Searches only the single page that ListDocumentsPage returns for this document number, then
    /// takes the first item whose type matches ignoring case and whose fiscal number, or offline
    /// number when that is null, matches exactly. A miss at any step returns null.
    /// </summary>
    internal static FiscalDocumentView? FindReceiptView(FiscalHistoryService history, FiscalDocumentRenderer renderer, string companyId, string fiscalNumber, string documentType, string documentNumber)
    {
        var page = history.ListDocumentsPage(companyId, fiscalNumber, null, null, "receipts", documentType, documentNumber, null, null, 10, false);
        var item = page.Items.FirstOrDefault(item => item.DocumentType.Equals(documentType, StringComparison.OrdinalIgnoreCase) && string.Equals(item.FiscalNumber ?? item.OfflineFiscalNumber, documentNumber, StringComparison.Ordinal));
        var content = item == null ? null : history.GetDocument(companyId, item.Id);
        return content == null ? null : renderer.RenderView(content);
    }

    /// <summary>
    /// Takes the first item of the returned page whose type matches ignoring case; "latest" relies
    /// on the order the history service returns.
    /// </summary>
    internal static FiscalDocumentView? FindLatestDocumentView(FiscalHistoryService history, FiscalDocumentRenderer renderer, string companyId, string fiscalNumber, string kind, string documentType)
    {
        var page = history.ListDocumentsPage(companyId, fiscalNumber, null, null, kind, documentType, null, null, null, 10, false);
        var item = page.Items.FirstOrDefault(item => item.DocumentType.Equals(documentType, StringComparison.OrdinalIgnoreCase));
        var content = item == null ? null : history.GetDocument(companyId, item.Id);
        return content == null ? null : renderer.RenderView(content);
    }

    /// <summary>
    /// Lists exactly the types ToFiscalErrorResult handles, so a true result means that call
    /// returns instead of rethrowing.
    /// </summary>
    internal static bool IsFiscalError(Exception exception) => exception is FiscalRequestException or DpsTransportException or DpsRejectedException or UapkiUnavailableException or IssuerDiscoveryException or UapkiException or InvalidDataException or System.Xml.XmlException or JsonException;

    /// <summary>
    /// Most messages pass through BrilelorBuildInfo.WithVersion; for UapkiUnavailableException the
    /// versioned text is the title and the detail stays raw. FiscalRequestException and
    /// DpsRejectedException keep their own status codes, and a DPS error code, when present,
    /// prefixes the message.
    /// </summary>
    internal static Microsoft.AspNetCore.Http.IResult ToFiscalErrorResult(Exception exception) => exception switch
    {
        FiscalRequestException error => Microsoft.AspNetCore.Http.Results.Problem(title: BrilelorBuildInfo.WithVersion(error.Message), statusCode: error.StatusCode),
        DpsTransportException error => Microsoft.AspNetCore.Http.Results.Problem(detail: BrilelorBuildInfo.WithVersion(error.Message), title: "Фіскальний сервер недоступний", statusCode: StatusCodes.Status503ServiceUnavailable),
        DpsRejectedException error => Microsoft.AspNetCore.Http.Results.Problem(detail: BrilelorBuildInfo.WithVersion(string.IsNullOrWhiteSpace(error.ErrorCode) ? error.Message : $"{error.ErrorCode}: {error.Message}"), title: "Фіскальний сервер відхилив запит", statusCode: error.StatusCode),
        UapkiUnavailableException error => Microsoft.AspNetCore.Http.Results.Problem(detail: error.Message, title: BrilelorBuildInfo.WithVersion("UAPKI недоступна: не вдалося запустити криптомодуль."), statusCode: StatusCodes.Status503ServiceUnavailable),
        IssuerDiscoveryException error => Microsoft.AspNetCore.Http.Results.Problem(detail: BrilelorBuildInfo.WithVersion(error.Message), title: "Не вдалося отримати сертифікат у КНЕДП.", statusCode: StatusCodes.Status503ServiceUnavailable),
        UapkiException error => Microsoft.AspNetCore.Http.Results.Problem(detail: BrilelorBuildInfo.WithVersion(error.Message), title: "Не вдалося засвідчити запит КЕП.", statusCode: StatusCodes.Status400BadRequest),
        InvalidDataException error => Microsoft.AspNetCore.Http.Results.BadRequest(new { error = BrilelorBuildInfo.WithVersion(error.Message) }),
        System.Xml.XmlException error => Microsoft.AspNetCore.Http.Results.Problem(detail: BrilelorBuildInfo.WithVersion(error.Message), title: "Не вдалося прочитати фіскальний документ.", statusCode: StatusCodes.Status422UnprocessableEntity),
        JsonException error => Microsoft.AspNetCore.Http.Results.BadRequest(new { error = BrilelorBuildInfo.WithVersion(error.Message) }),
        _ => throw exception
    };

    /// <summary>
    /// Both not-found types give a body-less 404; any ArgumentException, including derived types,
    /// gives 400 with its message; anything else is rethrown.
    /// </summary>
    internal static Microsoft.AspNetCore.Http.IResult ToTaxCodeErrorResult(Exception exception) => exception switch
    {
        TaxCodeCompanyNotFoundException or TaxCodeNotFoundException => Microsoft.AspNetCore.Http.Results.NotFound(),
        TaxCodeConflictException error => Microsoft.AspNetCore.Http.Results.Conflict(new { error = error.Message }),
        ArgumentException error => Microsoft.AspNetCore.Http.Results.BadRequest(new { error = error.Message }),
        _ => throw exception
    };
}
