using System.Diagnostics;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting.Internal;

namespace Brilelor.Windows.Infrastructure;

/// <summary>Import of local data from another installation's data folder (maintenance mode).</summary>
public static class BrilelorMigrationUI
{
    /// <summary>
    /// Copies the database, the companies' licence e-mails and the key files from <paramref name="sourceDirectory"/>, a data folder
    /// laid out as BrilelorDataPaths names it, into the data folder <paramref name="targetDirectory"/>.
    /// </summary>
    public static void RunLocalDataMigration(string? sourceDirectory, string targetDirectory, ILoggerFactory? loggerFactory)
    {
        if (string.IsNullOrWhiteSpace(sourceDirectory))
            throw new ArgumentException("Вкажіть --source \"тека\" з даними іншої інсталяції Brilelor.");

        var target = BrilelorDataPaths.Create(
            new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["BRILELOR_DATA_DIR"] = targetDirectory })
                .Build(),
            new HostingEnvironment());
        var source = Path.GetFullPath(sourceDirectory);
        var sourceDatabase = Path.Combine(source, Path.GetRelativePath(target.Root, target.DatabaseFile));
        var sourceCertificates = Path.Combine(source, Path.GetRelativePath(target.Root, target.Certificates));
        if (!File.Exists(sourceDatabase))
            throw new FileNotFoundException($"У теці {source} немає бази даних Brilelor ({Path.GetRelativePath(target.Root, target.DatabaseFile)}).", sourceDatabase);

        // The SQLite backup copies a consistent database including what is still in its WAL file.
        using (var from = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sourceDatabase, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
        using (var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = target.DatabaseFile, Pooling = false }.ToString()))
        {
            from.Open();
            to.Open();
            from.BackupDatabase(to);
        }

        var sourceAccounts = Path.Combine(Path.GetDirectoryName(sourceDatabase)!, BrilelorLicenseAccountStore.FileName);
        if (File.Exists(sourceAccounts))
            File.Copy(sourceAccounts, Path.Combine(target.Data, BrilelorLicenseAccountStore.FileName), overwrite: true);

        var keyFiles = 0;
        if (Directory.Exists(sourceCertificates))
        {
            foreach (var file in Directory.GetFiles(sourceCertificates))
            {
                File.Copy(file, Path.Combine(target.Certificates, Path.GetFileName(file)), overwrite: true);
                keyFiles++;
            }
        }

        loggerFactory?.CreateLogger("Brilelor.Migration").LogInformation(
            "Local data imported from {Source}: database, licence e-mails and {KeyFiles} key files.", source, keyFiles);
        Console.WriteLine($"Дані перенесено з {source}: базу даних, e-mail ліцензій і файли ключів ({keyFiles}).");
    }

    /// <summary>A folder picker on an interactive Windows desktop; elsewhere null.</summary>
    public static string? SelectSourceFolder(string initialDirectory)
    {
        if (!OperatingSystem.IsWindows() || !Environment.UserInteractive)
            return null;

        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-STA");
        startInfo.ArgumentList.Add("-Command");
        startInfo.ArgumentList.Add(
            "[Console]::OutputEncoding = [Text.Encoding]::UTF8; Add-Type -AssemblyName System.Windows.Forms; " +
            "$dialog = New-Object System.Windows.Forms.FolderBrowserDialog; " +
            "$dialog.Description = 'Виберіть теку даних іншої інсталяції Brilelor'; " +
            "$dialog.SelectedPath = $env:BRILELOR_MIGRATION_START; " +
            "if ($dialog.ShowDialog() -eq 'OK') { $dialog.SelectedPath }");
        startInfo.Environment["BRILELOR_MIGRATION_START"] = initialDirectory;
        using var process = Process.Start(startInfo);
        if (process is null)
            return null;

        var selected = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return selected.Length == 0 ? null : selected;
    }
}
