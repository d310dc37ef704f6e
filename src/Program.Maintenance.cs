using System.Diagnostics;
using Brilelor.Windows.Infrastructure;

// Program.2.cs's maintenance modes (issue 12), kept as they were; not called yet and not built.
public partial class Program
{
    static int? RunMaintenanceMode(string[] args, ApplicationRunMode mode, string uapkiModulePath)
    {
        if (mode == ApplicationRunMode.ImportLocalData)
        {
            BrilelorMigrationUI.RunLocalDataMigration(
                sourceDirectory: ReadMigrationSourcePath(args) ?? GetArgumentValue(args, "--source") ?? BrilelorMigrationUI.SelectSourceFolder(AppContext.BaseDirectory),
                targetDirectory: AppContext.BaseDirectory,
                loggerFactory: null);
            return 0;
        }
        if (mode == ApplicationRunMode.CertificateMigration)
        {
            var result = new CertificateMigrationService().EncryptExistingCertificates(
                Path.Combine(AppContext.BaseDirectory, "Certificates"));
            Console.WriteLine($"Міграцію сертифікатів завершено: éencrypted-{result.ReEncrypted}, уже-éencrypted-{result.AlreadyEncrypted}.");
            return 0;
        }
        if (mode == ApplicationRunMode.PassphraseChange)
        {
            var old = Prompt("Поточний пароль");
            var new1 = Prompt("Новий пароль");
            var new2 = Prompt("Повторіть новий пароль");
            if (new1 != new2) throw new ArgumentException("Нові паролі не збігаються.");
            var result = new CertificateMigrationService().ChangePassphrase(Path.Combine(AppContext.BaseDirectory, "Certificates"), old, new1);
            Console.WriteLine($"Пароль зміненено. Оновлено сертифікатів: {result.ReEncrypted}.");
            return 0;
        }
        if (mode == ApplicationRunMode.CertificateDiagnostics)
        {
            var path = GetArgumentValue(args, "--pfx") ?? throw new ArgumentException("Вкажіть --pfx \"шлях\".");
            var pass = Prompt($"Пароль для {Path.GetFileName(path)}");
            var context = new PluginCallContext(Path.GetDirectoryName(uapkiModulePath)!, "uk-UA", TimeSpan.FromSeconds(30), path);
            var token = new UapkiProcess(uapkiModulePath).OpenMemoryToken(context, path, pass);
            try { foreach (var identity in token.LoadPkcs12Identities().Select(i => i.Identity).Where(IsUsefulCertificateDiagnostic).OrderBy(i => i.KeyUsagePriority).ThenByDescending(i => i.ValidTo)) WriteCertificateDiagnostics(identity); }
            finally { token.Dispose(); Console.WriteLine($"Після {WholeCustomUapkiOperationDiagnostic()}"); }
            return 0;
        }
        return null;
    }
}
