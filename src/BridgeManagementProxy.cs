using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Forwards allow-listed management calls to a bridge service on loopback. The bridge address
/// comes only from its validated marker file; without one the bridge counts as not installed.
/// </summary>
public sealed class BridgeManagementProxy(
    IHttpClientFactory httpClientFactory,
    IHostEnvironment environment,
    ILogger<BridgeManagementProxy> logger)
{
    private static readonly JsonSerializerOptions ErrorJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    // Update status and update check of the bridge itself.
    public Task<BridgeManagementProxyResult> SendUpdateAsync(
        BridgeProductDescriptor product,
        HttpMethod method,
        CancellationToken cancellationToken)
    {
        var path = method == HttpMethod.Post ? "management/updates/check" : "management/updates/status";
        return ForwardAsync(product, method, path, null, product.ManagementClientName, cancellationToken);
    }

    public Task<BridgeManagementProxyResult> SendManagementAsync(
        BridgeProductDescriptor product,
        HttpMethod method,
        string path,
        JsonElement? body,
        CancellationToken cancellationToken)
    {
        if (!BridgeMarkerValidator.IsAllowedManagementRoute(method, path))
        {
            return Task.FromResult(Error(StatusCodes.Status403Forbidden, product.RouteNotAllowedError, product.RouteNotAllowedCode));
        }

        // MG print jobs may take much longer than the 8-second management timeout.
        var clientName = product == BridgeProductDescriptor.Mg && method == HttpMethod.Post
            ? "MgBridgePrint"
            : product.ManagementClientName;
        return ForwardAsync(product, method, path, body, clientName, cancellationToken);
    }

    private async Task<BridgeManagementProxyResult> ForwardAsync(
        BridgeProductDescriptor product,
        HttpMethod method,
        string path,
        JsonElement? body,
        string clientName,
        CancellationToken cancellationToken)
    {
        var availability = BridgeMarkerValidator.ResolveAvailability(environment.ContentRootPath, environment, product);
        if (!availability.IsAvailable || availability.ManagementBaseUrl is null)
        {
            return Error(StatusCodes.Status404NotFound, product.NotInstalledError, product.NotInstalledCode);
        }

        using var request = new HttpRequestMessage(method, new Uri(new Uri(availability.ManagementBaseUrl + "/"), path));
        if (body is { } json)
        {
            request.Content = new StringContent(json.GetRawText(), Encoding.UTF8, "application/json");
        }

        try
        {
            using var response = await httpClientFactory.CreateClient(clientName).SendAsync(request, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            return new BridgeManagementProxyResult((int)response.StatusCode, responseBody);
        }
        catch (Exception exception) when (exception is HttpRequestException
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            logger.LogWarning("Bridge {Bridge} did not answer {Method} {Path}: {Error}",
                product.Name, method.Method, path, exception.Message);
            return Error(StatusCodes.Status502BadGateway, product.UnavailableError, product.UnavailableCode);
        }
    }

    private static BridgeManagementProxyResult Error(int statusCode, string error, string code) =>
        new(statusCode, JsonSerializer.Serialize(new { error, code }, ErrorJsonOptions));
}
