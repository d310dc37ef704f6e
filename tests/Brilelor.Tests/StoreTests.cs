/*
 * Tests the on-disk stores under a unique temporary data directory set through BRILELOR_DATA_DIR.
 * They cover the BrilelorDataPaths layout, the encrypted key-container store, the encrypted token
 * store and the per-company email store. Tests build new store objects over the same paths, so
 * values must survive on disk, and Dispose deletes the whole directory.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;

namespace Brilelor.Tests;

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// Unique per test instance. It is not created here; the paths test expects
    /// BrilelorDataPaths.Create to produce the subdirectories.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "brilelor-stores-" + Guid.NewGuid().ToString("N"));
    private readonly BrilelorDataPaths paths;

    public StoreTests()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["BRILELOR_DATA_DIR"] = root })
            .Build();
        paths = BrilelorDataPaths.Create(configuration, new HostingEnvironment { EnvironmentName = "Production" });
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void DataPathsHonourDataDirectory()
    {
        Assert.Equal(root, paths.Root);
        // Each subdirectory must exist and lie strictly inside root, and the database file must
        // sit under Data.
        Assert.All(new[] { paths.Data, paths.Certificates, paths.Logs, paths.Backups, paths.Updates },
            directory => Assert.True(Directory.Exists(directory) && directory.StartsWith(root + Path.DirectorySeparatorChar)));
        Assert.StartsWith(paths.Data, paths.DatabaseFile);
    }

    [Fact]
    public void KeyContainerRoundTripsEncryptedAndIsDeleted()
    {
        var store = new EncryptedCertificateStore(paths);
        var container = Encoding.ASCII.GetBytes("PLAIN-KEY-CONTAINER-BYTES");
        // Save stores the container, password, certificate bytes and key id, and returns a file
        // name inside the Certificates folder.
        var fileName = store.Save(container, "Пароль-123", [1, 2, 3], "key-1");

        var loaded = store.Load(fileName);
        Assert.Equal(container, loaded.Container);
        Assert.Equal("Пароль-123", loaded.Password);
        Assert.Equal([1, 2, 3], loaded.Certificate);
        Assert.Equal("key-1", loaded.KeyId);

        var filePath = Path.Combine(paths.Certificates, fileName);
        var raw = File.ReadAllBytes(filePath);
        // Neither the container bytes nor the UTF-8 password may appear anywhere in the written
        // file.
        Assert.Equal(-1, raw.AsSpan().IndexOf(container));
        Assert.Equal(-1, raw.AsSpan().IndexOf(Encoding.UTF8.GetBytes("Пароль-123")));

        // Update replaces the password and key id of an existing entry under the same file name.
        store.Update(fileName, [9], "other", [], "key-2");
        Assert.Equal(("other", "key-2"), (store.Load(fileName).Password, store.Load(fileName).KeyId));
        // An empty password round-trips as empty.
        Assert.Equal("", store.Load(store.Save(container, "")).Password);

        store.Delete(fileName);
        Assert.False(File.Exists(filePath));
    }

    [Theory]
    [InlineData("../outside.pfx.dpapi")]
    [InlineData("plain.pfx")]
    public void KeyContainerReferenceOutsideTheStoreIsRefused(string fileName)
    {
        var store = new EncryptedCertificateStore(paths);
        // A relative name that climbs out of the folder and a name without the .dpapi ending are
        // both refused on Load and on Update.
        Assert.Throws<InvalidDataException>(() => store.Load(fileName));
        Assert.Throws<InvalidDataException>(() => store.Update(fileName, [1], "p", [], "k"));
    }

    /// <summary>
    /// The refused tokens are empty, blank, containing a space or a tab, and 2049 characters long.
    /// Lengths 8 and 2048 are accepted below.
    /// </summary>
    public static TheoryData<string> RefusedTokens => ["", "   ", "abc def", "abc\tdef", new string('a', 2049)];

    [Theory]
    [MemberData(nameof(RefusedTokens))]
    public void TokenStoreRefusesInvalidTokens(string token)
    {
        var store = new EncryptedBrilelorTokenStore(paths);
        var companyId = Guid.NewGuid().ToString("N");
        Assert.Throws<ArgumentException>(() => store.Save(companyId, token));
        // A refused save must leave no token behind for that company.
        Assert.False(store.HasToken(companyId));
    }

    [Theory]
    [InlineData(8)]
    [InlineData(2048)]
    public void TokenStoreSavesLoadsAndDeletes(int length)
    {
        var store = new EncryptedBrilelorTokenStore(paths);
        var companyId = Guid.NewGuid().ToString("N");
        var token = new string('t', length);

        store.Save(companyId, token);
        Assert.True(store.HasToken(companyId));
        Assert.Equal(token, store.Load(companyId));

        store.Delete(companyId);
        Assert.False(store.HasToken(companyId));
    }

    /// <summary>
    /// Valid ids here are Guid "N" strings. An empty id, a relative path prefix and a non-hex "g"
    /// are refused on both HasToken and Save.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("../0123456789abcdef0123456789abcd")]
    [InlineData("0123456789abcdef0123456789abcdeg")]
    public void TokenStoreRefusesInvalidCompanyIds(string companyId)
    {
        var store = new EncryptedBrilelorTokenStore(paths);
        Assert.Throws<ArgumentException>(() => store.HasToken(companyId));
        Assert.Throws<ArgumentException>(() => store.Save(companyId, "token"));
    }

    [Theory]
    [InlineData(true, "first@example.com")]
    [InlineData(false, "second@example.com")]
    public void EnsureCompanyEmailKeepsOrReplaces(bool initialOnly, string expected)
    {
        var companyId = Guid.NewGuid().ToString("N");
        new BrilelorLicenseAccountStore(paths).EnsureCompanyEmail(companyId, "first@example.com", initialOnly: true);

        new BrilelorLicenseAccountStore(paths).EnsureCompanyEmail(companyId, "second@example.com", initialOnly);

        var store = new BrilelorLicenseAccountStore(paths);
        Assert.Equal(expected, store.GetCompanyEmail(companyId));
        store.DeleteCompanyEmail(companyId);
        // After DeleteCompanyEmail the lookup returns null.
        Assert.Null(store.GetCompanyEmail(companyId));
    }
}
