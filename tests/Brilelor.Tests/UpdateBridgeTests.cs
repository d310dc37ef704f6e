/*
 * Covers the update and bridge paths. It checks signed update manifests through
 * AutomaticUpdateService and UpdateChecker, and the AutoUpdateStager entry point without a public
 * key. It also runs the MariaBridge management proxy against a running BridgeStandInApp or against
 * a missing or closed bridge. Further tests cover the origin check on the bridge update endpoint,
 * the daily SQLite backup and bridge package verification. Remote servers are replaced by
 * UpdateServerHandler, which serves a fixed path-to-bytes map, and each test writes into its own
 * temporary directory. CreateProxy builds the proxy over a content root whose marker file names
 * the bridge's management URL.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BridgeStandIn;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brilelor.Tests;

public sealed class UpdateBridgeTests
{
    /// <summary>
    /// Relative paths; UpdateServerHandler looks files up by "/" plus these, matching the request's
    /// absolute path.
    /// </summary>
    private const string ManifestPath = "api/updates/stable.json";
    private const string PackagePath = "api/updates/packages/Brilelor-Setup-9.1.0.exe";

    /// <summary>
    /// Only "signed" must pass. A payload altered after signing, or signed with a key whose public
    /// half isn't configured, must both give invalidManifest.
    /// </summary>
    [Theory]
    [InlineData("signed", "updateAvailable")]
    [InlineData("tampered", "invalidManifest")]
    [InlineData("other-key", "invalidManifest")]
    public async Task Update_manifest_is_accepted_only_with_a_valid_signature(string variant, string expectedStatus)
    {
        using var key = RSA.Create(2048);
        using var otherKey = RSA.Create(2048);
        // Random package bytes; their SHA-256 hex and length go into the manifest so the download
        // can be checked against them.
        var package = RandomNumberGenerator.GetBytes(4000);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1, channel = "stable", version = "9.1.0", packagePath = PackagePath,
            sha256 = Convert.ToHexString(SHA256.HashData(package)), sizeBytes = package.Length
        });
        // RSA-PSS over SHA-256 on the exact payload bytes; the "other-key" row signs with the key
        // whose public half is never configured.
        var signature = (variant == "other-key" ? otherKey : key).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        if (variant == "tampered")
        {
            // Replacing the version after signing changes the bytes, so the existing signature no
            // longer matches.
            payload = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("9.1.0", "9.9.0"));
        }
        // The envelope carries the payload and signature as base64, so the signed bytes are
        // checked exactly as they were signed.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { signedPayload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
        var server = new UpdateServerHandler(new() { ["/" + ManifestPath] = manifest, ["/" + PackagePath] = package });

        var paths = TempPaths();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Brilelor:Updates:ManifestPath"] = ManifestPath,
            ["Brilelor:Updates:PublicKeyPem"] = key.ExportSubjectPublicKeyInfoPem()
        }).Build());
        services.AddSingleton(paths);
        services.AddSingleton<UpdateProgressStore>();
        // UpdateChecker's typed client is routed to the in-memory server.
        services.AddHttpClient<UpdateChecker>().ConfigurePrimaryHttpMessageHandler(() => server);
        services.AddSingleton<AutomaticUpdateService>();
        using var provider = services.BuildServiceProvider();

        // The returned status and the one persisted by UpdateProgressStore must agree.
        var result = await provider.GetRequiredService<AutomaticUpdateService>().CheckNowAsync(CancellationToken.None);
        Assert.Equal(expectedStatus, result.Status);
        Assert.Equal(expectedStatus, (await provider.GetRequiredService<UpdateProgressStore>().ReadStatusAsync(CancellationToken.None)).State);
        if (variant == "signed")
        {
            // Only the signed variant downloads; the file must match the package byte for byte and
            // report the manifest's version.
            var downloaded = await provider.GetRequiredService<UpdateChecker>().DownloadAvailablePackageAsync(paths.Updates, CancellationToken.None);
            Assert.Equal(package, await File.ReadAllBytesAsync(downloaded.PackagePath));
            Assert.Equal("9.1.0", downloaded.Version);
            // Every request the server saw, manifest and package alike, went to the same fixed
            // host.
            Assert.All(server.Requests, uri => Assert.Equal("update-server.example", uri.Host));
        }
    }

    [Fact]
    public async Task Stage_auto_update_without_keys_ends_unavailable()
    {
        // The test depends on no public key reaching the stager from the environment.
        Assert.Null(Environment.GetEnvironmentVariable("Brilelor__Updates__PublicKeyPem"));
        // An existing BRILELOR_DATA_DIR is reused. Otherwise a temporary one is set process-wide
        // and stays set for later tests.
        var dataDirectory = Environment.GetEnvironmentVariable("BRILELOR_DATA_DIR");
        if (string.IsNullOrEmpty(dataDirectory))
        {
            dataDirectory = Directory.CreateTempSubdirectory("brilelor-data-").FullName;
            Environment.SetEnvironmentVariable("BRILELOR_DATA_DIR", dataDirectory);
        }

        var output = new StringWriter();
        var previous = Console.Out;
        // Console output is captured to read the stager's JSON status line; the finally block
        // restores it even if RunAsync throws.
        Console.SetOut(output);
        int exitCode;
        try
        {
            exitCode = await AutoUpdateStager.RunAsync();
        }
        finally
        {
            Console.SetOut(previous);
        }

        Assert.Equal(0, exitCode);
        // The last line that starts with a status object is parsed; earlier output lines are
        // ignored.
        var line = output.ToString().Split('\n').Last(text => text.StartsWith("{\"status\":", StringComparison.Ordinal));
        Assert.Equal("unavailable", JsonDocument.Parse(line).RootElement.GetProperty("status").GetString());
        // Same layout as TempPaths, so the status file written by the stager is read from where it
        // lands.
        var paths = new BrilelorDataPaths(dataDirectory, Path.Combine(dataDirectory, "data"), Path.Combine(dataDirectory, "certificates"),
            Path.Combine(dataDirectory, "logs"), Path.Combine(dataDirectory, "backups"));
        Assert.Equal("unavailable", (await new UpdateProgressStore(paths).ReadStatusAsync(CancellationToken.None)).State);
    }

    [Fact]
    public async Task Bridge_proxy_forwards_allowed_routes_to_the_bridge()
    {
        var contentRoot = Directory.CreateTempSubdirectory("brilelor-root-").FullName;
        // Port 0 lets the system pick a free port. The marker directory lies under this content
        // root, where the proxy looks for it.
        await using var bridge = await BridgeStandInApp.StartAsync(
            ["--product", "maria", "--port", "0", "--marker-dir", Path.Combine(contentRoot, "wwwroot", "integrations")]);
        var proxy = new MariaBridgeUpdateProxy(CreateProxy(contentRoot));

        using var settings = JsonDocument.Parse("""{"serialPort":"/dev/none","baudRate":9600}""");
        // A PUT to settings must succeed, and the printers list must then report the serial port
        // just saved.
        var saved = await proxy.SendManagementAsync(HttpMethod.Put, "management/settings", settings.RootElement, CancellationToken.None);
        Assert.Equal(200, saved.StatusCode);
        var printers = await proxy.SendManagementAsync(HttpMethod.Get, "management/printers", null, CancellationToken.None);
        Assert.Equal("/dev/none", JsonDocument.Parse(printers.Body).RootElement[0].GetProperty("port").GetString());
        // The bridge's update check answers 200 with status "unavailable".
        var update = await proxy.SendAsync(HttpMethod.Post, CancellationToken.None);
        Assert.Equal(200, update.StatusCode);
        Assert.Equal("unavailable", JsonDocument.Parse(update.Body).RootElement.GetProperty("status").GetString());
    }

    /// <summary>
    /// Rows: a traversal path and a POST to settings are refused with 403; no marker gives 404; a
    /// marker naming a port with nothing listening gives 502.
    /// </summary>
    [Theory]
    [InlineData("marker", "GET", "management/../admin", 403, "MARIA_BRIDGE_ROUTE_NOT_ALLOWED")]
    [InlineData("marker", "POST", "management/settings", 403, "MARIA_BRIDGE_ROUTE_NOT_ALLOWED")]
    [InlineData("none", "GET", "management/status", 404, "MARIA_BRIDGE_NOT_INSTALLED")]
    [InlineData("closed-port", "GET", "management/status", 502, "MARIA_BRIDGE_UNAVAILABLE")]
    public async Task Bridge_proxy_refuses_routes_and_reports_a_missing_bridge(
        string marker, string method, string path, int expectedStatus, string expectedCode)
    {
        var contentRoot = Directory.CreateTempSubdirectory("brilelor-root-").FullName;
        if (marker != "none")
        {
            // Binding to port 0 reveals a free port; stopping the listener leaves nothing
            // answering on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Path.Combine(contentRoot, "wwwroot", "integrations"));
            // The marker's managementBaseUrl points the proxy at that port on the loopback
            // address.
            await File.WriteAllTextAsync(Path.Combine(contentRoot, "wwwroot", "integrations", "maria-installed.json"),
                $$"""{"component":"brilelor-maria-bridge","formatVersion":1,"previewOnly":false,"managementBaseUrl":"http://127.0.0.1:{{port}}/"}""");
        }

        var result = await new MariaBridgeUpdateProxy(CreateProxy(contentRoot))
            .SendManagementAsync(new HttpMethod(method), path, null, CancellationToken.None);

        Assert.Equal(expectedStatus, result.StatusCode);
        Assert.Equal(expectedCode, JsonDocument.Parse(result.Body).RootElement.GetProperty("code").GetString());
        if (expectedStatus == 404)
        {
            // A missing bridge must yield a result equal to the shared NotInstalled value.
            Assert.Equal(MariaBridgeProxyResult.NotInstalled, result);
        }
    }

    /// <summary>
    /// A foreign origin is refused with 403. The request's own host and port as origin passes,
    /// reaching 404 because the fresh content root has no bridge marker.
    /// </summary>
    [Theory]
    [InlineData("http://attacker.example", 403)]
    [InlineData("http://127.0.0.1:11000", 404)]
    public async Task Bridge_update_check_runs_only_from_the_local_origin(string origin, int expectedStatus)
    {
        var context = new DefaultHttpContext
        {
            RequestServices = new ServiceCollection().AddLogging()
                .AddSingleton<IConfiguration>(new ConfigurationBuilder().Build()).BuildServiceProvider()
        };
        // Host and port equal to the second row's origin, so that row counts as same-origin.
        context.Request.Host = new HostString("127.0.0.1", 11000);
        context.Request.Headers.Origin = origin;

        var result = await UpdateRequestEndpoints.CheckBridgeAsync(
            context, CreateProxy(Directory.CreateTempSubdirectory("brilelor-root-").FullName), BridgeProductDescriptor.Mg, CancellationToken.None);

        Assert.Equal(expectedStatus, ((IStatusCodeHttpResult)result).StatusCode);
    }

    [Fact]
    public async Task Backup_service_writes_a_copy_that_opens_as_a_database()
    {
        var paths = TempPaths();
        // Only the temporary root exists after TempPaths, so the data directory is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(paths.DatabaseFile)!);
        // Pooling=False closes the file when disposed, so the backup opens an unlocked database.
        using (var connection = new SqliteConnection($"Data Source={paths.DatabaseFile};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE notes(text TEXT); INSERT INTO notes VALUES ('kept');";
            command.ExecuteNonQuery();
        }

        var service = new DailyDatabaseBackupService(new LocalDataStore(paths.DatabaseFile), paths, NullLogger<DailyDatabaseBackupService>.Instance);
        await service.StartAsync(CancellationToken.None);
        string[] backups = [];
        // Polls up to 100 times at 100 ms, about 10 seconds, until a brilelor-*.sqlite file
        // appears.
        for (var attempt = 0; attempt < 100 && backups.Length == 0; attempt++)
        {
            await Task.Delay(100);
            backups = Directory.Exists(paths.Backups) ? Directory.GetFiles(paths.Backups, "brilelor-*.sqlite") : [];
        }
        await service.StopAsync(CancellationToken.None);

        // Exactly one backup is expected; opening it read-only and reading the row proves it is a
        // usable database copy.
        using var copy = new SqliteConnection($"Data Source={Assert.Single(backups)};Mode=ReadOnly;Pooling=False");
        copy.Open();
        using var query = copy.CreateCommand();
        query.CommandText = "SELECT text FROM notes;";
        Assert.Equal("kept", query.ExecuteScalar());
    }

    [Fact]
    public async Task Bridge_package_is_verified_into_its_download_folder_only()
    {
        var package = RandomNumberGenerator.GetBytes(3000);
        const string packagePath = "bridges/maria-bridge/MariaBridge-Setup.exe";
        var verifier = new BridgeReleaseVerifier(new HttpClient(new UpdateServerHandler(new() { ["/" + packagePath] = package })), "");
        // The release carries the lower-case hex digest and exact length of the served package.
        var release = new BridgeRelease("maria-bridge", "1.2.3", packagePath, Convert.ToHexStringLower(SHA256.HashData(package)), package.Length);
        var folder = TempPaths().Updates;

        var downloaded = await verifier.DownloadAndVerifyPackageAsync(BridgeReleaseProduct.Maria, release, folder, CancellationToken.None);
        // The file name is built from the release's product name and version, inside the given
        // folder.
        Assert.Equal(Path.Combine(folder, "maria-bridge-1.2.3.exe"), downloaded);
        Assert.Equal(package, await File.ReadAllBytesAsync(downloaded));
        // A version containing ".." segments must be refused with InvalidDataException instead of
        // writing elsewhere.
        await Assert.ThrowsAsync<InvalidDataException>(() => verifier.DownloadAndVerifyPackageAsync(
            BridgeReleaseProduct.Maria, release with { Version = "../../1.2.3" }, folder, CancellationToken.None));
    }

    private static BrilelorDataPaths TempPaths()
    {
        // Only the root is created; the subdirectory paths are just combined.
        var root = Directory.CreateTempSubdirectory("brilelor-updates-").FullName;
        return new BrilelorDataPaths(root, Path.Combine(root, "data"), Path.Combine(root, "certificates"),
            Path.Combine(root, "logs"), Path.Combine(root, "backups"));
    }

    // Wired as Program.cs does: the named clients and the proxy over the content root's marker.
    private static BridgeManagementProxy CreateProxy(string contentRoot)
    {
        // The named client has an 8-second timeout and does not follow redirects.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { ContentRootPath = contentRoot, EnvironmentName = "Production" });
        services.AddHttpClient("MariaBridge", client => client.Timeout = TimeSpan.FromSeconds(8))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        services.AddSingleton<BridgeManagementProxy>();
        return services.BuildServiceProvider().GetRequiredService<BridgeManagementProxy>();
    }

    // Plays the fixed update server: answers the paths it holds, 404 otherwise.
    private sealed class UpdateServerHandler(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Records every requested URI so a test can check which host was contacted.
        /// </summary>
        public List<Uri> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!);
            // Matched on AbsolutePath only, so host and query don't affect the lookup; unknown
            // paths get 404.
            return Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
