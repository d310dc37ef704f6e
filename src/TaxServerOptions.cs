using System.Collections.Generic;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Tax server connection options (base address, timeout, testing mode,
/// timestamp service addresses, and library and cache directories on disk).
/// </summary>
public sealed record TaxServerOptions(
    string BaseUrl,
    int TimeoutSeconds,
    bool TestingMode,
    IReadOnlyList<string> TspUrls,
    string LibraryDirectory,
    string CacheDirectory);
