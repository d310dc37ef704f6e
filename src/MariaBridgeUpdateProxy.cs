/*
 * Forwards update and management calls to the shared bridge proxy with the product fixed to the
 * Maria descriptor. Each reply is repackaged into a Maria-specific result.
 */
using System.Net.Http;
using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

public sealed class MariaBridgeUpdateProxy
{
    private readonly BridgeManagementProxy _proxy;

    public MariaBridgeUpdateProxy(BridgeManagementProxy proxy)
    {
        _proxy = proxy;
    }

    public async Task<MariaBridgeProxyResult> SendAsync(HttpMethod method, CancellationToken cancellationToken)
    {
        return ToMariaResult(await _proxy.SendUpdateAsync(BridgeProductDescriptor.Maria, method, cancellationToken));
    }

    public async Task<MariaBridgeProxyResult> SendManagementAsync(
        HttpMethod method,
        string path,
        JsonElement? body,
        CancellationToken cancellationToken)
    {
        return ToMariaResult(await _proxy.SendManagementAsync(BridgeProductDescriptor.Maria, method, path, body, cancellationToken));
    }

    /// <summary>
    /// Copies only the status code and body; any other fields of the general result are dropped.
    /// </summary>
    private static MariaBridgeProxyResult ToMariaResult(BridgeManagementProxyResult result)
    {
        return new MariaBridgeProxyResult(result.StatusCode, result.Body);
    }
}
