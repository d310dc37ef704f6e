using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Brilelor.Stubs.KeyTool;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;

namespace Brilelor.Tests;

// Maintenance modes: local data import, key file migration, password change and
// certificate diagnostics (the last against the stand-in uapki.dll, see UapkiTests).
public sealed class MaintenanceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder under the temp
    /// path, and Dispose removes it with everything below.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "brilelor-maintenance-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Static initializers run in textual order, so RepositoryRoot is set before TestCa reads it.
    /// Placing TestCa first would hand null to Path.Combine.
    /// </summary>
    private static readonly string RepositoryRoot = FindRepositoryRoot();
    private static readonly X509Certificate2 TestCa = TestKeyIssuer.LoadCa(Path.Combine(RepositoryRoot, "stubs", "keytool", "test-ca.pem"));

    /// <summary>
    /// Directory.Delete throws DirectoryNotFoundException when root does not exist, so every test
    /// has to create something under it.
    /// </summary>
    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void ImportCopiesDatabaseAndKeyFilesOfAnotherDataFolder()
    {
        var source = Paths("old");
        var target = Paths("new");
        var keyFile = new EncryptedCertificateStore(source).Save([1, 2, 3], "Пароль-1", [4], "key-1");
        new BrilelorLicenseAccountStore(source).SaveCompanyEmail("company-1", "owner@brilelor.test");
        // The old installation still runs: its last write is only in the WAL file.
        using var running = new SqliteConnection($"Data Source={source.DatabaseFile};Pooling=False");
        running.Open();
        // wal_autocheckpoint=0 keeps the inserted row only in the -wal file. The companies
        // assertion passes only if the import carries that write over as well as the main database
        // file.
        Execute(running, "PRAGMA journal_mode=WAL; PRAGMA wal_autocheckpoint=0; CREATE TABLE companies(name TEXT); INSERT INTO companies VALUES ('ТОВ Тест');");

        BrilelorMigrationUI.RunLocalDataMigration(sourceDirectory: source.Root, targetDirectory: target.Root, loggerFactory: null);

        // Pooling=False for the same reason: no pooled handle may keep the imported file open once
        // the test ends.
        using var imported = new SqliteConnection($"Data Source={target.DatabaseFile};Pooling=False");
        imported.Open();
        using var query = imported.CreateCommand();
        query.CommandText = "SELECT name FROM companies";
        Assert.Equal("ТОВ Тест", query.ExecuteScalar());
        var key = new EncryptedCertificateStore(target).Load(keyFile);
        // The container saved as bytes 1, 2, 3 reads back as hex "010203". The password and key id
        // must survive the import unchanged.
        Assert.Equal(("010203", "Пароль-1", "key-1"), (Convert.ToHexString(key.Container), key.Password, key.KeyId));
        Assert.Equal("owner@brilelor.test", new BrilelorLicenseAccountStore(target).GetCompanyEmail("company-1"));
    }

    [Fact]
    public void ImportNeedsAFolderWithADatabase()
    {
        var target = Paths("new");

        // When there is no folder to choose, the import fails with ArgumentException, and its
        // message has to name the --source option.
        var missing = Assert.Throws<ArgumentException>(() => BrilelorMigrationUI.RunLocalDataMigration(
            sourceDirectory: BrilelorMigrationUI.SelectSourceFolder(root), targetDirectory: target.Root, loggerFactory: null));
        Assert.Contains("--source", missing.Message);
        // A folder that exists but holds no database fails differently, with
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => BrilelorMigrationUI.RunLocalDataMigration(Directory.CreateDirectory(Path.Combine(root, "empty")).FullName, target.Root, null));
    }

    [Fact]
    public void PlainKeyFilesAreProtectedUnderTheirNames()
    {
        var paths = Paths("data");
        var store = new EncryptedCertificateStore(paths);
        var protectedFile = store.Save([7, 7], "Пароль-0");
        var password = Encoding.UTF8.GetBytes("Пароль-2");
        // Version 2 layout: the "FOPOKEY2" header, then three little-endian Int32 lengths (3, 1,
        // 5) for container, certificate and key id, then those 9 bytes, then the password as the
        // remainder. The header takes 8 + 12 = 20 bytes.
        var version2 = WritePlain(paths, [.. "FOPOKEY2"u8, .. Int32(3), .. Int32(1), .. Int32(5), 1, 2, 3, 9, .. "key-2"u8, .. password]);
        // Version 1 layout: one Int32 length (2), the container bytes 5 and 6, then the password
        // as the remainder.
        var version1 = WritePlain(paths, [.. Int32(2), 5, 6, .. "Пароль-1"u8]);
        // Two bytes fit neither layout. The file must be left as it is and counted neither as
        // re-encrypted nor as already encrypted.
        var junk = WritePlain(paths, [1, 2]);

        var result = new CertificateMigrationService().EncryptExistingCertificates(paths.Certificates);

        // The two plain files are re-encrypted. The file written through the store counts as
        // already encrypted.
        Assert.Equal((2, 1), (result.ReEncrypted, result.AlreadyEncrypted));
        var migrated = store.Load(version2);
        Assert.Equal(("010203", "09", "key-2", "Пароль-2"), (Convert.ToHexString(migrated.Container), Convert.ToHexString(migrated.Certificate!), migrated.KeyId, migrated.Password));
        // The password bytes must no longer appear anywhere in the rewritten file.
        Assert.Equal(-1, File.ReadAllBytes(Path.Combine(paths.Certificates, version2)).AsSpan().IndexOf(password));
        Assert.Equal(("0506", "Пароль-1"), (Convert.ToHexString(store.Load(version1).Container), store.Load(version1).Password));
        Assert.Equal("Пароль-0", store.Load(protectedFile).Password);
        Assert.Equal([1, 2], File.ReadAllBytes(Path.Combine(paths.Certificates, junk)));
        // Files are rewritten under their own names, so the folder still holds exactly the four
        // files written above.
        Assert.Equal(4, Directory.GetFiles(paths.Certificates).Length);
    }

    [Fact]
    public void PassphraseChangeReEncryptsTheKeysThatHadTheOldOne()
    {
        var paths = Paths("data");
        var store = new EncryptedCertificateStore(paths);
        // Three files share the old password and one has a different one. The non-PKCS#12 payload
        // checks that unreadable containers are left alone.
        var withCertificate = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", "Старий-1");
        var keyOnly = TestKeyIssuer.Issue(TestCa, "12345678", "ТОВ Тест", "Старий-1", includeCertificate: false);
        var first = store.Save(withCertificate.Pkcs12, "Старий-1", withCertificate.Certificate, "key-1");
        var second = store.Save(keyOnly.Pkcs12, "Старий-1", keyOnly.Certificate);
        var other = store.Save(keyOnly.Pkcs12, "Інший-2");
        var notPkcs12 = store.Save([1, 2, 3], "Старий-1");

        var result = new CertificateMigrationService().ChangePassphrase(paths.Certificates, "Старий-1", "Новий-3");

        // Only the two PKCS#12 containers under the old password are rewritten. The bytes 1, 2, 3
        // come back unchanged.
        Assert.Equal((2, 1, "010203"), (result.ReEncrypted, result.Skipped, Convert.ToHexString(store.Load(notPkcs12).Container)));
        var changed = store.Load(first);
        Assert.Equal(("Новий-3", "key-1"), (changed.Password, changed.KeyId));
        Assert.Equal(withCertificate.Certificate, changed.Certificate);
        // Opening the container with the new password shows the PKCS#12 itself was rebuilt, not
        // only the stored password field.
        using (var certificate = X509CertificateLoader.LoadPkcs12(changed.Container, "Новий-3"))
            Assert.True(certificate.HasPrivateKey && certificate.RawData.SequenceEqual(withCertificate.Certificate));
        // The key-only container has no certificate bag. The MAC and the shrouded key bag are
        // checked directly instead.
        var container = Pkcs12Info.Decode(store.Load(second).Container, out _);
        Assert.True(container.VerifyMac("Новий-3"));
        var keyBag = container.AuthenticatedSafe.SelectMany(contents => contents.GetBags()).OfType<Pkcs12ShroudedKeyBag>().Single();
        // DecryptAndDecode throws on a wrong password, so this call is itself the assertion.
        Pkcs8PrivateKeyInfo.DecryptAndDecode("Новий-3", keyBag.EncryptedPkcs8PrivateKey, out _);
        Assert.Equal("Інший-2", store.Load(other).Password);
        Assert.Equal(keyOnly.Pkcs12, store.Load(other).Container);
    }

    [Fact]
    public void WrongCurrentPassphraseIsRefusedAndChangesNothing()
    {
        var paths = Paths("data");
        var store = new EncryptedCertificateStore(paths);
        var key = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", "Старий-1");
        var file = store.Save(key.Pkcs12, "Старий-1");

        // A current password that opens no stored key is refused as a whole. The file keeps its
        // old password and container bytes.
        var error = Assert.Throws<CryptographicException>(() =>
            new CertificateMigrationService().ChangePassphrase(paths.Certificates, "Невірний", "Новий-3"));

        Assert.Equal("Поточний пароль не підходить до жодного збереженого ключа.", error.Message);
        Assert.Equal("Старий-1", store.Load(file).Password);
        Assert.Equal(key.Pkcs12, store.Load(file).Container);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DiagnosticsListTheKeysOfAKeyFile(bool withCertificate)
    {
        var key = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван Іванович", "Пароль-1", includeCertificate: withCertificate);
        var path = Path.Combine(Directory.CreateDirectory(root).FullName, "key.p12");
        File.WriteAllBytes(path, key.Pkcs12);
        var modulePath = Path.Combine(LibraryDirectory, "uapki.dll");
        var context = new PluginCallContext(LibraryDirectory, "uk-UA", TimeSpan.FromSeconds(30), path);

        // The identities are read before the token is disposed. The assertions below use only the
        // copied identity.
        var token = new UapkiProcess(modulePath).OpenMemoryToken(context, path, "Пароль-1");
        var identity = Assert.Single(token.LoadPkcs12Identities()).Identity;
        token.Dispose();

        Assert.True(UapkiProcess.LastOperationTime > TimeSpan.Zero);
        // A key without a certificate still lists one identity, but with no serial number. The
        // certificate fields are not checked then.
        if (!withCertificate)
        {
            Assert.Null(identity.SerialNumber);
            return;
        }
        Assert.Equal(("1234567890", "Іваненко Іван Іванович", true, 0), (identity.TaxId, identity.HolderName, identity.IsCurrentlyValid, identity.KeyUsagePriority));
        Assert.Equal(TestCa.GetNameInfo(X509NameType.SimpleName, false), identity.IssuerCommonName);
        Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, identity.KeyUsage);
    }

    [Fact]
    public void DiagnosticsRefuseAWrongPassword()
    {
        var path = Path.Combine(Directory.CreateDirectory(root).FullName, "key.p12");
        File.WriteAllBytes(path, TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", "Пароль-1").Pkcs12);

        var error = Assert.Throws<UapkiException>(() => new UapkiProcess(Path.Combine(LibraryDirectory, "uapki.dll"))
            .OpenMemoryToken(new PluginCallContext(LibraryDirectory, "uk-UA", TimeSpan.FromSeconds(30), path), path, "wrong"));
        // Method names the call that failed: opening the key file with the wrong password.
        Assert.Equal("OPEN", error.Method);
    }

    [Fact]
    public void ProgramImportsAnotherDataFolder()
    {
        var source = Paths("old");
        new EncryptedCertificateStore(source).Save([1], "Пароль-1");
        new LocalDataStore(source.DatabaseFile).Initialize();

        // Empty stdin: the import asks for nothing and takes the source from --source.
        var (exitCode, _, _) = RunProgram("new", "", "--import-local-data", "--source", source.Root);

        Assert.Equal(0, exitCode);
        Assert.True(File.Exists(Paths("new").DatabaseFile));
        Assert.Single(Directory.GetFiles(Paths("new").Certificates));
    }

    [Fact]
    public void ProgramMigratesPlainKeyFiles()
    {
        WritePlain(Paths("data"), [.. Int32(2), 5, 6, .. "Пароль-1"u8]);

        var (exitCode, output, _) = RunProgram("data", "", "--migrate-certificates");

        Assert.Equal(0, exitCode);
        Assert.Contains("éencrypted-1, уже-éencrypted-0", output);
    }

    [Fact]
    public void ProgramChangesThePassphraseTypedAtThePrompt()
    {
        var key = TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", "Старий-1");
        var file = new EncryptedCertificateStore(Paths("data")).Save(key.Pkcs12, "Старий-1");
        // An unreadable key file sits next to the real one, and the output must report it as
        // skipped.
        WritePlain(Paths("data"), [1, 2]);

        // The prompt reads three lines: the current password, the new one and its repeat.
        var (exitCode, output, _) = RunProgram("data", "Старий-1\nНовий-3\nНовий-3\n", "--change-passphrase");

        Assert.Equal(0, exitCode);
        Assert.Contains("Оновлено сертифікатів: 1.", output);
        Assert.Contains("Пропущено файлів ключів, які не вдалося прочитати: 1.", output);
        Assert.Equal("Новий-3", new EncryptedCertificateStore(Paths("data")).Load(file).Password);
    }

    [Fact]
    public void ProgramDiagnosesAKeyFileAndEndsWithTheCodesMessageOnBadInput()
    {
        var path = Path.Combine(Directory.CreateDirectory(root).FullName, "key.p12");
        File.WriteAllBytes(path, TestKeyIssuer.Issue(TestCa, "1234567890", "Іваненко Іван", "Пароль-1").Pkcs12);

        var listed = RunProgram("data", "Пароль-1\n", "--certificate-diagnostics", "--pfx", path);
        // Without --pfx the run ends with exit code 1 and the message on stderr.
        var noPath = RunProgram("data", "", "--certificate-diagnostics");
        var wrongPassword = RunProgram("data", "wrong\n", "--certificate-diagnostics", "--pfx", path);

        Assert.Equal(0, listed.ExitCode);
        Assert.Contains("1234567890", listed.Output);
        Assert.Equal((1, "Вкажіть --pfx \"шлях\"."), (noPath.ExitCode, noPath.Error.Trim()));
        Assert.Equal(1, wrongPassword.ExitCode);
    }

    private (int ExitCode, string Output, string Error) RunProgram(string dataFolder, string input, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The program's dll is copied into the test output and run through the dotnet host.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Brilelor.dll"));
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        start.Environment["BRILELOR_DATA_DIR"] = Path.Combine(root, dataFolder);
        // Double underscores in an environment variable name map to the configuration key
        // Uapki:LibraryDirectory.
        start.Environment["Uapki__LibraryDirectory"] = LibraryDirectory;
        using var process = Process.Start(start)!;
        // Closing stdin after the input means a prompt that reads further gets end of input
        // instead of waiting forever.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Stderr is drained asynchronously while stdout is read, so neither pipe can fill and
        // stall the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// UAPKI_LIBRARY_DIR, when set, overrides the library folder under stubs.
    /// </summary>
    private static string LibraryDirectory =>
        Environment.GetEnvironmentVariable("UAPKI_LIBRARY_DIR") ?? Path.Combine(RepositoryRoot, "stubs", "uapki", "bin", "uapki");

    /// <summary>
    /// Builds the same data paths the program derives from BRILELOR_DATA_DIR, here from in-memory
    /// configuration.
    /// </summary>
    private BrilelorDataPaths Paths(string name) => BrilelorDataPaths.Create(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["BRILELOR_DATA_DIR"] = Path.Combine(root, name) }).Build(),
        new HostingEnvironment());

    private static string WritePlain(BrilelorDataPaths paths, byte[] payload)
    {
        var fileName = $"{Guid.NewGuid():N}.pfx.dpapi";
        File.WriteAllBytes(Path.Combine(paths.Certificates, fileName), payload);
        return fileName;
    }

    private static byte[] Int32(int value)
    {
        var bytes = new byte[4];
        // Little-endian, so 3 is written as 03 00 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        return bytes;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder. Parent becomes null at the file system root, which
        // ends the loop and throws.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "stubs", "keytool", "test-ca.pem")))
            directory = directory.Parent;
        return directory?.FullName ?? throw new InvalidOperationException("stubs/keytool/test-ca.pem not found above the test directory.");
    }
}
