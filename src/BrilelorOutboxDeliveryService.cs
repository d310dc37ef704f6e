using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Delivers queued shift-closure reports to Brilelor with the company's report token. A company
/// without a token is not connected, and its reports stay queued.
/// </summary>
public sealed class BrilelorOutboxDeliveryService(
    LocalDataStore store,
    EncryptedBrilelorTokenStore tokens,
    BrilelorApiClient client,
    ILogger<BrilelorOutboxDeliveryService> logger) : BackgroundService
{
    private static readonly TimeSpan PassInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(15);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunOnceAsync(stoppingToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    logger.LogError(exception, "Brilelor outbox delivery pass failed.");
                }

                await Task.Delay(PassInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    public async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        foreach (var item in store.GetDueOutboxEvents("shift-closure", DateTimeOffset.UtcNow))
        {
            if (!tokens.HasToken(item.CompanyId))
            {
                continue;
            }

            try
            {
                var report = JsonSerializer.Deserialize<ShiftClosureReport>(item.PayloadJson)
                    ?? throw new InvalidDataException("The queued shift-closure report is empty.");
                await client.SubmitShiftClosureAsync(tokens.Load(item.CompanyId), report, cancellationToken);
                store.MarkOutboxDelivered(item.EventId);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // An unreadable report or token is set aside for attention; anything else is retried.
                var final = exception is JsonException or InvalidDataException or CryptographicException;
                var retryAfter = (exception as BrilelorApiException)?.RetryAfter is { } delay && delay > TimeSpan.Zero ? delay : RetryDelay;
                store.MarkOutboxFailed(item.EventId, final ? "needs-attention" : "queued", DateTimeOffset.UtcNow + retryAfter, exception.Message);
                logger.LogWarning(exception, "Brilelor shift-closure delivery failed. EventId={EventId} Final={Final}", item.EventId, final);
            }
        }
    }
}
