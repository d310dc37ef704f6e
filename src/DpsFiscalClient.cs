using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// HTTP client of the tax service's fiscal server: commands go to "cmd", signed documents to "doc" and
/// offline packages to "pck", relative to Tax:BaseUrl.
/// </summary>
public sealed class DpsFiscalClient(HttpClient http)
{
    private const int Attempts = 3;

    public async Task<DpsExchange> PostAsync(string relativePath, byte[] content, string contentType, CancellationToken cancellationToken)
    {
        HttpResponseMessage? response = null;
        for (var attempt = 1; response is null; attempt++)
        {
            using var body = new ByteArrayContent(content);
            body.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            try
            {
                response = await http.PostAsync(relativePath, body, cancellationToken);
            }
            catch (HttpRequestException exception) when (exception.HttpRequestError is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError)
            {
                // The server never got the request, so it is safe to send again.
                if (attempt >= Attempts)
                    throw new DpsTransportException($"Фіскальний сервер ДПС недоступний: {exception.Message}", exception)
                    {
                        RequestNotSent = true,
                        Reason = exception.InnerException?.Message ?? exception.Message,
                    };
                await Task.Delay(TimeSpan.FromMilliseconds(300 * attempt), cancellationToken);
            }
            catch (Exception exception) when (exception is HttpRequestException
                || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // A timeout or a broken exchange is not repeated: the server may already have
                // registered the document, which callers check by its local number.
                throw new DpsTransportException($"Фіскальний сервер ДПС не відповів: {exception.Message}", exception)
                {
                    Reason = exception.InnerException?.Message ?? exception.Message,
                };
            }
        }

        using (response)
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            if (response.IsSuccessStatusCode)
                return new DpsExchange(response.StatusCode, bytes);

            var text = Decode(bytes).Trim();
            string? code = null;
            var message = text;
            var parsed = DpsFiscalProtocol.TryParseServerError(text, out var parsedCode, out var description);
            if (parsed)
            {
                // Only the number is kept: callers compare the code itself ("9", "11").
                code = parsedCode.Split(' ')[0];
                message = string.IsNullOrEmpty(description) ? text : description;
            }
            // A 5xx without the server's error text comes from the server or a gateway failing, not
            // from a decision on the request.
            if (!parsed && (int)response.StatusCode >= 500)
                throw new DpsTransportException($"Фіскальний сервер ДПС недоступний (HTTP {(int)response.StatusCode}).", null)
                {
                    Reason = string.IsNullOrEmpty(text) ? response.ReasonPhrase : text,
                };
            throw new DpsRejectedException((int)response.StatusCode, code,
                string.IsNullOrEmpty(message) ? $"Фіскальний сервер ДПС відхилив запит (HTTP {(int)response.StatusCode})." : message);
        }
    }

    /// <summary>Decodes a reply or stored document: BOM first, then the XML declaration, else UTF-8.</summary>
    public static string Decode(byte[] body)
    {
        if (body.Length == 0)
            return string.Empty;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding encoding = new UTF8Encoding(false);
        var preamble = 0;
        if (body.Length >= 3 && body[0] == 0xEF && body[1] == 0xBB && body[2] == 0xBF)
            preamble = 3;
        else
        {
            var head = Encoding.ASCII.GetString(body, 0, Math.Min(body.Length, 200));
            var declared = Regex.Match(head, "^\\s*<\\?xml[^>]*encoding\\s*=\\s*[\"']([^\"']+)[\"']");
            if (declared.Success)
                encoding = Encoding.GetEncoding(declared.Groups[1].Value);
        }
        return encoding.GetString(body, preamble, body.Length - preamble);
    }
}

public sealed class DpsExchange(HttpStatusCode statusCode, byte[] body)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public byte[] Body { get; } = body;
    public bool IsNoContent => StatusCode == HttpStatusCode.NoContent || Body.Length == 0;
}

public sealed class DpsTransportException(string message, Exception? innerException) : Exception(message, innerException)
{
    public bool RequestNotSent { get; init; }
    public string? Reason { get; init; }
}

public sealed class DpsRejectedException(int statusCode, string? errorCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string? ErrorCode { get; } = errorCode;
}
