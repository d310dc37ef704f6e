namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Compares the local clock with the Date header of the sign-in service's reply; a session
/// whose expiry was computed on a skewed clock would end early or late.
/// </summary>
public static class AuthClockSkewDetector
{
    public static readonly TimeSpan MaximumSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A reply without a Date header is not treated as skewed.
    /// </summary>
    public static bool IsClockSkewed(DateTimeOffset localNow, DateTimeOffset? serverDate)
        => serverDate is { } date && (localNow - date).Duration() > MaximumSkew;
}
