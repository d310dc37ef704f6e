namespace Brilelor.Windows.Infrastructure;

public sealed record BrilelorDataPaths(string Root, string Data, string Certificates, string Logs, string Backups)
{
    public string DatabaseFile => Path.Combine(Data, "brilelor.sqlite");

    public string Updates => Path.Combine(Root, "updates");

    public static BrilelorDataPaths Create(IConfiguration configuration, IHostEnvironment environment)
    {
        // Same rule as AutoUpdateStager: BRILELOR_DATA_DIR from configuration, else
        // CommonApplicationData\Brilelor, with environment variables expanded.
        var dataDirectory = configuration["BRILELOR_DATA_DIR"];
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            dataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brilelor");
        }

        dataDirectory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dataDirectory));
        var paths = new BrilelorDataPaths(
            dataDirectory,
            Path.Combine(dataDirectory, "data"),
            Path.Combine(dataDirectory, "certificates"),
            Path.Combine(dataDirectory, "logs"),
            Path.Combine(dataDirectory, "backups"));

        foreach (var directory in new[] { paths.Data, paths.Certificates, paths.Logs, paths.Backups, paths.Updates })
            Directory.CreateDirectory(directory);

        return paths;
    }
}
