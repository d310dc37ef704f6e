/*
 * Stages a system update package in one run and reports the outcome as a single JSON line on
 * standard output. It returns 0 when the manifest reports anything other than an available update,
 * when that version and hash were already applied, or when a package is ready; any exception
 * returns 1. It resolves the data directory, asks UpdateChecker for the manifest, consults
 * UpdateProgressStore, then downloads into the system-staging folder, recording statuses along the
 * way.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Brilelor.Windows.Infrastructure;

public static class AutoUpdateStager
{
    public static async Task<int> RunAsync()
    {
        // Declared outside the try so the catch can record a failed status; it stays null, and no
        // status is written, when the failure happens before the store is built.
        UpdateProgressStore? progressStore = null;

        try
        {
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();

            // Read through configuration, so the value may come from appsettings.json as well as
            // the environment; a missing or blank value falls back to the machine-wide application
            // data folder.
            var dataDirectory = configuration["BRILELOR_DATA_DIR"];
            if (string.IsNullOrWhiteSpace(dataDirectory))
            {
                dataDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brilelor");
            }

            // Environment variables are expanded before normalising, so a configured value such as
            // %ProgramData%\Brilelor resolves to an absolute path.
            dataDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dataDirectory));
            var dataPaths = new BrilelorDataPaths(
                dataDirectory,
                Path.Combine(dataDirectory, "data"),
                Path.Combine(dataDirectory, "certificates"),
                Path.Combine(dataDirectory, "logs"),
                Path.Combine(dataDirectory, "backups"));
            var stagingDirectory = Path.Combine(dataPaths.Updates, "system-staging");
            Directory.CreateDirectory(stagingDirectory);
            progressStore = new UpdateProgressStore(dataPaths);

            // Redirects come back as responses instead of being followed; the timeout applies to
            // each request, including the package download.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromMinutes(20)
            };

            var checker = new UpdateChecker(client, configuration);
            var manifest = await checker.GetVerifiedManifestAsync(CancellationToken.None);

            // Any other status, or a manifest without a payload, is recorded and printed unchanged
            // and ends the run with exit code 0.
            if (manifest.Result.Status != "updateAvailable" || manifest.Payload is null)
            {
                await progressStore.WriteStatusAsync(
                    manifest.Result.Status, manifest.Result.Message, manifest.Result.AvailableVersion);
                WriteResult(new AutoUpdateStageResult(
                    manifest.Result.Status, manifest.Result.Message, null, null, null));
                return 0;
            }

            // Matching on both version and hash means a package republished under the same version
            // with a different hash is still downloaded.
            var alreadyApplied = await progressStore.WasAppliedAsync(
                manifest.Payload.Version, manifest.Payload.Sha256, CancellationToken.None);
            if (alreadyApplied)
            {
                await progressStore.WriteStatusAsync(
                    "upToDate",
                    "Встановлено актуальну stable-версію.",
                    version: manifest.Payload.Version);
                WriteResult(new AutoUpdateStageResult(
                    "upToDate",
                    "Встановлено актуальну stable-версію.",
                    null,
                    manifest.Payload.Version,
                    null));
                return 0;
            }

            // Recorded before the download starts; the ready outcome below is printed but not
            // written to the store.
            await progressStore.WriteStatusAsync(
                "downloading",
                $"Завантажуємо оновлення {manifest.Payload.Version}…",
                version: manifest.Payload.Version);
            var package = await checker.DownloadAvailablePackageAsync(stagingDirectory, CancellationToken.None);
            // The version must match exactly and the hash case-insensitively; a mismatch throws
            // and is reported as failed.
            if (!string.Equals(package.Version, manifest.Payload.Version, StringComparison.Ordinal) ||
                !string.Equals(package.Sha256, manifest.Payload.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The update manifest changed during package download.");
            }

            WriteResult(new AutoUpdateStageResult(
                "ready",
                "Пакет оновлення перевірений.",
                package.FileName,
                package.Version,
                package.Sha256));
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            if (progressStore is not null)
            {
                await progressStore.WriteStatusAsync(
                    "failed",
                    "Не вдалося підготувати пакет оновлення.",
                    error: exception.Message);
            }
            return 1;
        }
    }

    private static void WriteResult(AutoUpdateStageResult result) =>
        Console.Out.WriteLine(JsonSerializer.Serialize(result, JsonSerializerOptions.Web));
}

public sealed record AutoUpdateStageResult(
    string Status,
    string Message,
    string? FileName,
    string? Version,
    string? Sha256);
