namespace Brilelor.Windows.Infrastructure;

/// <summary>The maintenance jobs the program runs instead of the web host (Program.Maintenance.cs).</summary>
public enum ApplicationRunMode
{
    ImportLocalData,
    CertificateMigration,
    PassphraseChange,
    CertificateDiagnostics,
}
