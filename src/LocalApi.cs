namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// What the shared local cabinet endpoint bodies read from the start-up: the loopback port the
/// origin checks compare with, the store, and the signed-in local account that owns company data.
/// Program.cs sets them once, before the first request.
/// </summary>
internal static class LocalApi
{
    private static Func<string> s_ownerIdentityId = static () =>
        throw new InvalidOperationException("The local API is not configured.");

    internal static int Port { get; private set; }

    internal static LocalDataStore Store { get; private set; } = null!;

    internal static LocalAccountExecutionContext AccountContext { get; private set; } = null!;

    internal static string OwnerIdentityId() => s_ownerIdentityId();

    internal static void Configure(int port, LocalDataStore store, LocalAccountExecutionContext accountContext, Func<string> ownerIdentityId)
    {
        Port = port;
        Store = store;
        AccountContext = accountContext;
        s_ownerIdentityId = ownerIdentityId;
    }

    internal static IReadOnlyList<CompanyRecord> ListCompanies(LocalDataStore store) => store.GetCompanies(OwnerIdentityId());
}
