namespace Brilelor.Windows.Infrastructure;

/// <summary>The maintenance jobs the program runs instead of the web host (Program.2.cs).</summary>
public enum ApplicationRunMode
{
    ImportLocalData,
    CertificateMigration,
    PassphraseChange,
    CertificateDiagnostics,
}
