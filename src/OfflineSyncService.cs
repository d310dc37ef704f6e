/*
 * Runs a hosted loop that performs an offline registrar synchronization pass. It then waits until
 * a minute passes or OfflineSyncSignal is raised, so a pass can start early. A failed pass is
 * logged and the loop goes on, and only host shutdown cancellation ends it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Brilelor.Windows.Infrastructure;

public sealed class OfflineSyncService(
    FiscalService fiscal,
    OfflineSyncSignal signal,
    ILogger<OfflineSyncService> logger) : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await fiscal.SynchronizeOfflineRegistrarsAsync(stoppingToken, false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogError(exception, "Offline document synchronization pass failed.");
                }

                await signal.WaitAsync(PollInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
