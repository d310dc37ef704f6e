using System.Collections.Generic;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Výsledok kontroly pri výmene certifikátu: počet skontrolovaných aktívnych
/// registračných pokladní a fiškálne čísla, ktoré neboli nájdené.
/// </summary>
public sealed record CertificateReplacementValidation(
    int ActiveRegistersChecked,
    IReadOnlyList<string> MissingFiscalNumbers);
