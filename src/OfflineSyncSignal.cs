/*
 * Merges sync requests into at most one pending wake-up. A one-slot channel drops extra writes,
 * and WaitAsync either takes that slot or gives up after a timeout.
 */
using System.Threading.Channels;

namespace Brilelor.Windows.Infrastructure;

public sealed class OfflineSyncSignal
{
    private readonly Channel<bool> _channel = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true
        });

    public void Request()
    {
        // TryWrite returns false when a request is already queued, so repeated calls before a wait
        // count as one.
        _channel.Writer.TryWrite(true);
    }

    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A request that is already pending returns at once without setting up a timer.
        if (_channel.Reader.TryRead(out _))
        {
            return true;
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);

        try
        {
            await _channel.Reader.ReadAsync(timeoutSource.Token);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }
}
