/*
 * Persists the latest update progress as JSON and tells whether a given version and package digest
 * were already applied. Status writes on one instance run one at a time under a single-permit
 * semaphore and go through a temp file. Reads take no lock, and a missing file gives the idle
 * state or false instead of an error.
 */
using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Keeps the last update status in {Updates}/status.json. The installer that applies a staged
/// package records it in {Updates}/applied.json as {version, sha256}.
/// </summary>
public sealed class UpdateProgressStore(BrilelorDataPaths dataPaths)
{
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private string StatusFile => Path.Combine(dataPaths.Updates, "status.json");
    private string AppliedFile => Path.Combine(dataPaths.Updates, "applied.json");

    public async Task WriteStatusAsync(string state, string message, string? version = null, string? error = null)
    {
        // The record is built before waiting for the lock, so its timestamp is when the call was
        // made, not when the file was written; the running build's version is stored beside the
        // optional target version.
        var progress = new UpdateProgress(state, message, BrilelorBuildInfo.Version, version, DateTimeOffset.UtcNow, error);
        await _writeLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(dataPaths.Updates);
            // Written beside the target and moved over it, so a reader never sees a partial file.
            string temporaryFile = StatusFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temporaryFile, JsonSerializer.SerializeToUtf8Bytes(progress, JsonSerializerOptions.Web));
            File.Move(temporaryFile, StatusFile, overwrite: true);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<UpdateProgress> ReadStatusAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(StatusFile))
        {
            return UpdateProgress.Idle(BrilelorBuildInfo.Version);
        }

        await using var stream = File.OpenRead(StatusFile);
        return await JsonSerializer.DeserializeAsync<UpdateProgress>(stream, JsonSerializerOptions.Web, cancellationToken)
            ?? UpdateProgress.Idle(BrilelorBuildInfo.Version);
    }

    public async Task<bool> WasAppliedAsync(string version, string sha256, CancellationToken cancellationToken)
    {
        if (!File.Exists(AppliedFile))
        {
            return false;
        }

        await using var stream = File.OpenRead(AppliedFile);
        var applied = await JsonSerializer.DeserializeAsync<AppliedUpdate>(stream, JsonSerializerOptions.Web, cancellationToken);
        // The version must match exactly, but the digest ignores case, so a record holding
        // uppercase hex still matches a lowercase digest; a record with either field null gives
        // false.
        return applied is not null
            && string.Equals(applied.Version, version, StringComparison.Ordinal)
            && string.Equals(applied.Sha256, sha256, StringComparison.OrdinalIgnoreCase);
    }

    private sealed record AppliedUpdate(string? Version, string? Sha256);
}
