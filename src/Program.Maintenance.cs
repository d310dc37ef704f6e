using System.Diagnostics;
using Brilelor.Windows.Infrastructure;

// The maintenance modes, run by Program.cs before the web host starts.
public partial class Program
{
    /// <summary>
    /// Returns the exit code of a maintenance mode, or null for any other mode so that startup goes
    /// on to the web host.
    /// </summary>
    static int? RunMaintenanceMode(string[] args, ApplicationRunMode mode, string uapkiModulePath, BrilelorDataPaths dataPaths)
    {
        if (mode == ApplicationRunMode.ImportLocalData)
        {
            // The source path comes from ReadMigrationSourcePath, then from --source, and the
            // folder picker is used only when both give null.
            BrilelorMigrationUI.RunLocalDataMigration(
                sourceDirectory: ReadMigrationSourcePath(args) ?? GetArgumentValue(args, "--source") ?? BrilelorMigrationUI.SelectSourceFolder(AppContext.BaseDirectory),
                targetDirectory: dataPaths.Root,
                loggerFactory: null);
            return 0;
        }
        if (mode == ApplicationRunMode.CertificateMigration)
        {
            var result = new CertificateMigrationService().EncryptExistingCertificates(
                dataPaths.Certificates);
            Console.WriteLine($"Міграцію сертифікатів завершено: éencrypted-{result.ReEncrypted}, уже-éencrypted-{result.AlreadyEncrypted}.");
            return 0;
        }
        if (mode == ApplicationRunMode.PassphraseChange)
        {
            var currentPassword = Prompt("Поточний пароль");
            var newPassword = Prompt("Новий пароль");
            var repeatedPassword = Prompt("Повторіть новий пароль");
            // This is checked before ChangePassphrase is called, so a mistyped repeat leaves every
            // certificate file untouched.
            if (newPassword != repeatedPassword) throw new ArgumentException("Нові паролі не збігаються.");
            var result = new CertificateMigrationService().ChangePassphrase(dataPaths.Certificates, currentPassword, newPassword);
            Console.WriteLine($"Пароль зміненено. Оновлено сертифікатів: {result.ReEncrypted}.");
            if (result.Skipped > 0)
                Console.WriteLine($"Пропущено файлів ключів, які не вдалося прочитати: {result.Skipped}.");
            return 0;
        }
        if (mode == ApplicationRunMode.CertificateDiagnostics)
        {
            var path = GetArgumentValue(args, "--pfx") ?? throw new ArgumentException("Вкажіть --pfx \"шлях\".");
            var password = Prompt($"Пароль для {Path.GetFileName(path)}");
            var context = new PluginCallContext(Path.GetDirectoryName(uapkiModulePath)!, "uk-UA", TimeSpan.FromSeconds(30), path);
            var token = new UapkiProcess(uapkiModulePath).OpenMemoryToken(context, path, password);
            // Identities are listed by ascending KeyUsagePriority, newest ValidTo first. The token
            // is disposed and the timing line is printed even when loading throws.
            try { foreach (var identity in token.LoadPkcs12Identities().Select(i => i.Identity).Where(IsUsefulCertificateDiagnostic).OrderBy(i => i.KeyUsagePriority).ThenByDescending(i => i.ValidTo)) WriteCertificateDiagnostics(identity); }
            finally { token.Dispose(); Console.WriteLine($"Після {DescribeLastUapkiOperationTime()}"); }
            return 0;
        }
        return null;
    }
}
