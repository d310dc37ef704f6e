namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Writes a checked copy of the local database to the backups directory once a day and keeps the
/// newest copies. A copy is due at start when the newest one is a day old or missing.
/// </summary>
public sealed class DailyDatabaseBackupService(
    LocalDataStore store,
    BrilelorDataPaths dataPaths,
    ILogger<DailyDatabaseBackupService> logger) : BackgroundService
{
    private const int KeptBackups = 14;
    private static readonly TimeSpan BackupInterval = TimeSpan.FromDays(1);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var backups = ListBackups();
            var wait = backups.Count == 0
                ? TimeSpan.Zero
                : backups[0].LastWriteTimeUtc + BackupInterval - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, stoppingToken);
                continue;
            }

            try
            {
                var backupFile = await Task.Run(() => store.CreateBackup(dataPaths.Backups), stoppingToken);
                logger.LogInformation("Database backup written to {BackupFile}.", backupFile);
                foreach (var old in ListBackups().Skip(KeptBackups))
                {
                    old.Delete();
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogError(exception, "Database backup failed.");
                await Task.Delay(RetryDelay, stoppingToken);
            }
        }
    }

    // Newest first; names are brilelor-{UTC timestamp}Z.sqlite as CreateBackup writes them.
    private List<FileInfo> ListBackups() =>
        Directory.Exists(dataPaths.Backups)
            ? new DirectoryInfo(dataPaths.Backups).GetFiles("brilelor-*.sqlite")
                .OrderByDescending(file => file.LastWriteTimeUtc).ToList()
            : [];
}
