/*
 * Prebuilt proxy outcomes that pair an HTTP status with a JSON error body, each holding a
 * user-facing message and a machine-readable code.
 */
namespace Brilelor.Windows.Infrastructure;

public sealed record MariaBridgeProxyResult(int StatusCode, string Body)
{
    public static MariaBridgeProxyResult NotInstalled { get; } = new(
        StatusCode: StatusCodes.Status404NotFound,
        Body: """{"error":"Міст МАРІЯ не встановлено.","code":"MARIA_BRIDGE_NOT_INSTALLED"}"""
    );

    /// <summary>
    /// Uses 502 Bad Gateway for an upstream failure, which sets it apart from the 404 NotInstalled
    /// case.
    /// </summary>
    public static MariaBridgeProxyResult Unavailable { get; } = new(
        StatusCode: StatusCodes.Status502BadGateway,
        Body: """{"error":"Не вдалося зв’язатися із сервісом МАРІЯ. Перевірте, що служба запущена.","code":"MARIA_BRIDGE_UNAVAILABLE"}"""
    );
}
