namespace Brilelor.Windows.Infrastructure;

public sealed record DownloadedUpdatePackage(string PackagePath, string FileName, string Version, string Sha256);

public sealed class UpdatePackageUnavailableException(string message) : Exception(message);
