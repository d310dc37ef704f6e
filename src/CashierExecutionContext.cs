/*
 * Holds the cashier for the current async flow. Use sets it and returns a scope whose disposal
 * puts back the earlier value, so nested scopes unwind in order.
 */
using System.Threading;

namespace Brilelor.Windows.Infrastructure;

public sealed class CashierExecutionContext
{
    private readonly AsyncLocal<CashierLoginRecord?> _current = new();

    public CashierLoginRecord? Current => _current.Value;

    public IDisposable Use(CashierLoginRecord user)
    {
        var previous = _current.Value;
        _current.Value = user;
        return new Scope(() => _current.Value = previous);
    }

    private sealed class Scope : IDisposable
    {
        private Action? _restore;

        public Scope(Action restore) => _restore = restore;

        /// <summary>
        /// Exchange clears the callback first, so a second Dispose does nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}
