using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Installs the ASP.NET Core Runtime 10 on Windows from Microsoft's release metadata; the installer
/// is checked against the SHA-512 published there before it runs.
/// </summary>
public sealed class AspNetCoreRuntimeInstaller(HttpClient httpClient)
{
    private static readonly Uri ReleaseMetadata = new("https://builds.dotnet.microsoft.com/dotnet/release-metadata/10.0/releases.json");

    public static bool IsInstalled()
    {
        var shared = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.AspNetCore.App");
        return Directory.Exists(shared)
            && Directory.EnumerateDirectories(shared, "10.*").Any();
    }

    public async Task EnsureInstalledAsync(string directory, CancellationToken cancellationToken)
    {
        if (IsInstalled())
        {
            return;
        }

        var rid = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
        using var metadata = JsonDocument.Parse(await httpClient.GetByteArrayAsync(ReleaseMetadata, cancellationToken));
        var latest = metadata.RootElement.GetProperty("latest-release").GetString();
        var release = metadata.RootElement.GetProperty("releases").EnumerateArray()
            .First(candidate => candidate.GetProperty("release-version").GetString() == latest);
        var file = release.GetProperty("aspnetcore-runtime").GetProperty("files").EnumerateArray()
            .First(candidate => candidate.GetProperty("rid").GetString() == rid
                && candidate.GetProperty("name").GetString()!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        var url = new Uri(file.GetProperty("url").GetString()!);
        if (url.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("The ASP.NET Core Runtime download address is not HTTPS.");
        }

        var installer = await httpClient.GetByteArrayAsync(url, cancellationToken);
        var expectedHash = Convert.FromHexString(file.GetProperty("hash").GetString()!);
        if (!CryptographicOperations.FixedTimeEquals(SHA512.HashData(installer), expectedHash))
        {
            throw new InvalidDataException("The ASP.NET Core Runtime installer failed its SHA-512 check.");
        }

        var installerPath = Path.Combine(directory, $"aspnetcore-runtime-{latest}-{rid}.exe");
        await File.WriteAllBytesAsync(installerPath, installer, cancellationToken);
        var start = new ProcessStartInfo { FileName = installerPath, UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add("/install");
        start.ArgumentList.Add("/quiet");
        start.ArgumentList.Add("/norestart");
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Could not start the ASP.NET Core Runtime installer.");
        await process.WaitForExitAsync(cancellationToken);
        // 3010 means installed, restart required.
        if (process.ExitCode is not (0 or 3010))
        {
            throw new InvalidOperationException($"The ASP.NET Core Runtime installer returned exit code {process.ExitCode}.");
        }
    }
}
