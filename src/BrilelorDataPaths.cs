namespace Brilelor.Windows.Infrastructure;
// Placeholder of h-updates until h-stores' BrilelorDataPaths is merged (that one replaces this file).
public sealed record BrilelorDataPaths(string Root, string Data, string Certificates, string Logs, string Backups)
{
    public string Updates => Path.Combine(Root, "updates");
    public string DatabaseFile => Path.Combine(Data, "brilelor.db");
}
