/*
 * Installs one or both bridge products from a single comma-separated argument, writing each step
 * to the console and to an appending log under the data directory's logs folder. RunAsync opens
 * the log and hands off to RunCoreAsync, which checks the argument and the verification key and
 * creates a per-run subdirectory with restricted permissions. It then makes sure the ASP.NET Core
 * runtime is present, puts the dotnet folder on PATH and waits for the local service to report
 * ready. Each product is then verified, downloaded, run silently and checked for its service and
 * marker file; one product's failure does not stop the next but makes the exit code 1.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace Brilelor.Windows.Infrastructure;

public static class BridgeInstaller
{
    /// <summary>
    /// Failures outside RunCoreAsync's own handling, such as being unable to create the log folder,
    /// go to standard error and return 1.
    /// </summary>
    public static async Task<int> RunAsync(string[] arguments)
    {
        var dataDirectory = Environment.GetEnvironmentVariable("BRILELOR_DATA_DIR");
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            dataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brilelor");
        }
        dataDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dataDirectory));
        var logDirectory = Path.Combine(dataDirectory, "logs");
        var logPath = Path.Combine(logDirectory, "bridge-install.log");
        try
        {
            Directory.CreateDirectory(logDirectory);
            // AutoFlush writes each log line to disk immediately, so the file holds every step up
            // to an abrupt exit.
            using var writer = new StreamWriter(logPath, append: true) { AutoFlush = true };
            return await RunCoreAsync(arguments, writer);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Bridge installation failed: " + exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Entries are trimmed, lower-cased and kept in input order, which becomes the install order;
    /// for example " Maria ,mg" gives maria-bridge then mg-bridge, while "maria,MARIA" fails as a
    /// duplicate.
    /// </summary>
    public static bool TryParseSelection(string? value, out IReadOnlyList<BridgeReleaseProduct> products, out string error)
    {
        products = [];
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            error = "At least one bridge must be selected.";
            return false;
        }

        var selected = new List<BridgeReleaseProduct>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in value.Split(','))
        {
            var productName = raw.Trim().ToLowerInvariant();
            // The duplicate message quotes the normalised name, while the unknown-name message
            // below quotes the raw entry with its original spacing and case.
            if (!seen.Add(productName))
            {
                error = $"Bridge '{productName}' is selected more than once.";
                return false;
            }
            // Only the two short names map to products, and only if BridgeReleaseProduct.All holds
            // an entry with that Product value; an empty segment, as after a trailing comma, is
            // reported as unknown.
            var product = BridgeReleaseProduct.All.FirstOrDefault(candidate => productName switch
            {
                "maria" => candidate.Product == "maria-bridge",
                "mg" => candidate.Product == "mg-bridge",
                _ => false
            });
            if (product is null)
            {
                error = $"Unknown bridge '{raw}'. Use maria and/or mg.";
                return false;
            }
            selected.Add(product);
        }
        products = selected;
        return true;
    }

    private static async Task<int> RunCoreAsync(string[] arguments, StreamWriter log)
    {
        if (arguments.Length != 1)
        {
            Log(log, "Usage: Brilelor.Windows.exe --install-bridges <maria[,mg]>");
            return 1;
        }
        if (!TryParseSelection(arguments[0], out var products, out var selectionError))
        {
            Log(log, selectionError);
            return 1;
        }

        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        // Without the verification key no release can be checked, so the run stops before any
        // directory or download work.
        var publicKey = configuration["Brilelor:Updates:PublicKeyPem"];
        if (string.IsNullOrWhiteSpace(publicKey))
        {
            Log(log, "The bridge release verification key is not configured.");
            return 1;
        }

        // An unset or blank variable gives the default, as in RunAsync.
        var dataDirectory = Environment.GetEnvironmentVariable("BRILELOR_DATA_DIR") is { } configured && !string.IsNullOrWhiteSpace(configured)
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brilelor");
        // The shared bridge-setup root is re-protected on every run, and each run works in its own
        // GUID-named subdirectory (32 hex digits, no hyphens) that is protected too and deleted
        // recursively in the finally block.
        var protectedRoot = Path.Combine(
            Path.GetFullPath(Environment.ExpandEnvironmentVariables(dataDirectory)), "bridge-setup");
        Directory.CreateDirectory(protectedRoot);
        await ProtectDirectoryAsync(protectedRoot);
        var protectedDirectory = Path.Combine(protectedRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(protectedDirectory);
        await ProtectDirectoryAsync(protectedDirectory);

        using var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(20)
        };
        var verifier = new BridgeReleaseVerifier(httpClient, publicKey);
        try
        {
            if (!AspNetCoreRuntimeInstaller.IsInstalled())
            {
                Log(log, "Checking ASP.NET Core Runtime 10 prerequisite.");
                await new AspNetCoreRuntimeInstaller(httpClient)
                    .EnsureInstalledAsync(protectedDirectory, CancellationToken.None);
            }

            // Changing this process's PATH lets later child processes, such as the bridge
            // installers, find the dotnet folder even when it was just installed.
            Environment.SetEnvironmentVariable(
                "PATH", PrependDotnetToPath(Environment.GetEnvironmentVariable("PATH")));
            var port = configuration.GetValue("BRILELOR_PORT", 11000);
            if (port is < 1 or > 65535)
            {
                throw new InvalidOperationException("BRILELOR_PORT must be between 1 and 65535.");
            }
            await WaitForBrilelorReadyAsync(
                log, new Uri($"http://127.0.0.1:{port}/api/product/local-web"), CancellationToken.None);

            // Failures are collected per product so every selected bridge is attempted; errors
            // outside this loop, such as a readiness timeout, are caught below and also return 1.
            var failures = new List<string>();
            foreach (var product in products)
            {
                try
                {
                    await InstallBridgeAsync(product, verifier, protectedDirectory, log);
                }
                catch (Exception exception)
                {
                    var message = $"{product.DisplayName}: {exception.Message}";
                    failures.Add(message);
                    Log(log, message);
                }
            }
            if (failures.Count == 0)
            {
                Log(log, "All selected bridges were installed successfully.");
                return 0;
            }
            Log(log, $"Bridge installation completed with {failures.Count} failure(s).");
            return 1;
        }
        catch (Exception exception)
        {
            Log(log, "Bridge installation could not be completed: " + exception.Message);
            return 1;
        }
        finally
        {
            Directory.Delete(protectedDirectory, recursive: true);
        }
    }

    private static async Task InstallBridgeAsync(
        BridgeReleaseProduct product,
        BridgeReleaseVerifier verifier,
        string protectedDirectory,
        StreamWriter log)
    {
        Log(log, $"Checking the signed {product.DisplayName} release.");
        var release = await verifier.GetVerifiedReleaseAsync(product, CancellationToken.None);
        Log(log, $"Downloading {product.DisplayName} {release.Version}.");
        var package = await verifier.DownloadAndVerifyPackageAsync(
            product, release, protectedDirectory, CancellationToken.None);
        // The installer log is placed beside the main log, found through the writer's underlying
        // FileStream, so the writer passed in must be file-backed.
        var logDirectory = Path.GetDirectoryName(((FileStream)log.BaseStream).Name)!;
        var installerLog = Path.Combine(logDirectory, $"{product.Product}-setup.log");
        var processStart = new ProcessStartInfo
        {
            FileName = package,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Each switch is added as a separate argument, so a log path with spaces is quoted
        // automatically; together they request a silent run with no message boxes or restart and
        // name the log file.
        processStart.ArgumentList.Add("/VERYSILENT");
        processStart.ArgumentList.Add("/SUPPRESSMSGBOXES");
        processStart.ArgumentList.Add("/NORESTART");
        processStart.ArgumentList.Add("/SP-");
        processStart.ArgumentList.Add("/LOG=" + installerLog);
        processStart.Environment["PATH"] =
            PrependDotnetToPath(Environment.GetEnvironmentVariable("PATH"));
        Log(log, $"Installing {product.DisplayName} {release.Version}.");
        using var process = Process.Start(processStart)
            ?? throw new InvalidOperationException($"Could not start the {product.DisplayName} installer.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"{product.DisplayName} installer returned exit code {process.ExitCode}; see {installerLog}.");
        }

        // A zero exit code is not enough: the service's registry key and the integration marker
        // file under Program Files\Brilelor\wwwroot\integrations must both exist, or the product
        // counts as failed.
        var markerPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Brilelor", "wwwroot", "integrations", product.InstalledMarkerFile);
        if (!ServiceExists(product.ServiceName) || !File.Exists(markerPath))
        {
            throw new InvalidOperationException(
                $"{product.DisplayName} installation did not register its Windows service and Brilelor integration marker; see {installerLog}.");
        }
        Log(log, $"{product.DisplayName} {release.Version} installed successfully.");
    }

    private static async Task WaitForBrilelorReadyAsync(
        StreamWriter log, Uri healthUri, CancellationToken cancellationToken)
    {
        using var healthClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        // Polls for up to 60 seconds; each attempt may take up to 3 seconds and is followed by a
        // 2-second pause, so between about 12 and 30 attempts fit.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(60);
        while (DateTimeOffset.UtcNow < deadline)
        {
            try
            {
                using var response = await healthClient.GetAsync(healthUri, cancellationToken);
                // Only a 200 response whose JSON has a string status of exactly "ready" ends the
                // wait; other codes or statuses retry without a log line.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using var document = await JsonDocument.ParseAsync(
                        await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
                    if (document.RootElement.TryGetProperty("status", out var status) &&
                        status.ValueKind == JsonValueKind.String &&
                        string.Equals(status.GetString(), "ready", StringComparison.Ordinal))
                    {
                        Log(log, "Brilelor service is ready.");
                        return;
                    }
                }
            }
            catch (Exception exception) when (
                exception is HttpRequestException or TaskCanceledException or JsonException)
            {
                Log(log, "Waiting for Brilelor service readiness: " + exception.Message);
            }
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }
        throw new TimeoutException("Brilelor service did not report ready within 60 seconds; bridge setup was not started.");
    }

    private static async Task ProtectDirectoryAsync(string directory)
    {
        var start = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "icacls.exe"),
            UseShellExecute = false,
            CreateNoWindow = true
        };
        start.ArgumentList.Add(directory);
        // Inherited entries are removed and explicit grants replaced, leaving full control,
        // inherited by files and subfolders, for the two listed SIDs only; /T applies this to
        // existing contents and /C continues past per-file errors, while a nonzero exit code still
        // counts as failure.
        start.ArgumentList.Add("/inheritance:r");
        start.ArgumentList.Add("/grant:r");
        start.ArgumentList.Add("*S-1-5-18:(OI)(CI)F");
        start.ArgumentList.Add("*S-1-5-32-544:(OI)(CI)F");
        start.ArgumentList.Add("/T");
        start.ArgumentList.Add("/C");

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Could not start icacls.exe to protect bridge setup files.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"Could not protect the bridge setup directory (icacls exit code {process.ExitCode}).");
        }
    }

    private static bool ServiceExists(string serviceName)
    {
        // The guard also lets the Registry call below pass the platform-compatibility analyzer; a
        // service counts as present when its key under the Services registry key can be opened.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Bridge installation is supported only on Windows.");
        }
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + serviceName);
        return key is not null;
    }

    private static string PrependDotnetToPath(string? currentPath)
    {
        var dotnetDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet");
        if (string.IsNullOrWhiteSpace(currentPath))
        {
            return dotnetDirectory;
        }

        // Entries are compared as full paths, with surrounding quotes removed and case ignored, so
        // PATH is returned unchanged when the dotnet folder is already listed; otherwise the
        // folder is prepended, e.g. "C:\Windows" becomes "<Program Files>\dotnet;C:\Windows".
        var paths = currentPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        var hasDotnet = paths.Any(path => string.Equals(
            Path.GetFullPath(path.Trim('"')),
            Path.GetFullPath(dotnetDirectory),
            StringComparison.OrdinalIgnoreCase));
        return hasDotnet ? currentPath : dotnetDirectory + Path.PathSeparator + currentPath;
    }

    private static void Log(StreamWriter log, string message)
    {
        // The console gets the bare message, while the file line carries a UTC round-trip (O
        // format) timestamp.
        var line = $"[{DateTimeOffset.UtcNow:O}] {message}";
        Console.WriteLine(message);
        log.WriteLine(line);
    }
}
