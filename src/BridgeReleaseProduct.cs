namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// A bridge as published on the release server. Paths are relative to the server root; the
/// marker file is the one the bridge's installer writes for BridgeMarkerValidator.
/// </summary>
public sealed record BridgeReleaseProduct(
    string Product,
    string DisplayName,
    string ManifestPath,
    string PackagePathPrefix,
    string ServiceName,
    string InstalledMarkerFile)
{
    public static BridgeReleaseProduct Maria { get; } = new(
        "maria-bridge",
        "MariaBridge",
        "bridges/maria-bridge/stable/manifest.json",
        "bridges/maria-bridge/",
        "BrilelorMariaBridge",
        BridgeProductDescriptor.Maria.InstalledMarkerFile);

    public static BridgeReleaseProduct Mg { get; } = new(
        "mg-bridge",
        "MG bridge",
        "bridges/mg-bridge/stable/manifest.json",
        "bridges/mg-bridge/",
        "BrilelorMgBridge",
        BridgeProductDescriptor.Mg.InstalledMarkerFile);

    public static IReadOnlyList<BridgeReleaseProduct> All { get; } = [Maria, Mg];
}
