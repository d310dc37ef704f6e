using System.Collections.Generic;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Result of the check on a certificate replacement: the number of active registers checked and
/// the fiscal numbers that were not found.
/// </summary>
public sealed record CertificateReplacementValidation(
    int ActiveRegistersChecked,
    IReadOnlyList<string> MissingFiscalNumbers);
