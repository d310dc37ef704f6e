namespace Brilelor.Windows.Infrastructure;

public sealed record BridgeRelease(string Product, string Version, string PackagePath, string Sha256, long SizeBytes);
