// Stand-in for the Maria / MG bridge companion programs, which drive fiscal printers. It is not the
// bridge: it serves the management routes Brilelor's BridgeManagementProxy allows (plus the bridge's
// update status/check), keeps settings and print operations in memory and prints nothing.
// A test print succeeds only when the configured serial port exists on this machine.
// Run: dotnet run --project stubs/bridge -- --product maria|mg --port 11010 --marker-dir <Brilelor content root>/wwwroot/integrations
// With --marker-dir it writes {maria|mg}-installed.json there once it listens, the file Brilelor reads.
// Maria with --management-port 5090 --app-secret <BRILELOR_APP_SECRET> [--profile 1] also serves, on that port,
// the Maria management service's /api/bridge-status and the HMAC-signed /api/bridge-management/profiles/{id}/stats
// (counts of this stand-in's print operations) that Brilelor's /api/server/brilelor-bridge routes call.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridgeStandIn;

public static class BridgeStandInApp
{
    public static async Task Main(string[] args)
    {
        var app = await StartAsync(args);
        await app.WaitForShutdownAsync();
    }

    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var product = builder.Configuration["product"] ?? "maria";
        if (product is not ("maria" or "mg"))
        {
            throw new ArgumentException("--product must be maria or mg.");
        }

        var port = builder.Configuration.GetValue("port", product == "maria" ? 11010 : 11020);
        var managementPort = product == "maria" ? builder.Configuration.GetValue<int?>("management-port") : null;
        var appSecret = builder.Configuration["app-secret"];
        if (managementPort is not null && string.IsNullOrEmpty(appSecret))
        {
            throw new ArgumentException("--management-port needs --app-secret.");
        }

        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Listen(System.Net.IPAddress.Loopback, port);
            if (managementPort is { } second)
            {
                options.Listen(System.Net.IPAddress.Loopback, second);
            }
        });
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var state = new BridgeState(product);
        MapRoutes(app, state);
        if (managementPort is { } managementPortValue)
        {
            MapMariaManagementService(app, state, managementPortValue, appSecret!, builder.Configuration.GetValue("profile", 1));
        }

        await app.StartAsync();

        var markerDirectory = builder.Configuration["marker-dir"];
        if (!string.IsNullOrEmpty(markerDirectory))
        {
            var address = app.Urls.Select(url => new Uri(url)).First(uri => uri.Port != managementPort);
            Directory.CreateDirectory(markerDirectory);
            await File.WriteAllTextAsync(Path.Combine(markerDirectory, $"{product}-installed.json"), JsonSerializer.Serialize(new
            {
                component = $"brilelor-{product}-bridge",
                formatVersion = 1,
                previewOnly = false,
                managementBaseUrl = $"http://127.0.0.1:{address.Port}/"
            }));
        }

        return app;
    }

    private static void MapRoutes(WebApplication app, BridgeState state)
    {
        var management = app.MapGroup("/management");
        management.MapGet("/settings", () => Results.Json(state.Settings));
        management.MapPut("/settings", (JsonObject settings) =>
        {
            state.Settings = settings;
            return Results.Json(state.Settings);
        });
        management.MapGet("/serial-ports", () => Results.Json(BridgeState.SerialPorts()));
        management.MapPut("/serial-port", (JsonObject body) =>
        {
            if (body["port"]?.GetValueKind() != JsonValueKind.String || string.IsNullOrWhiteSpace(body["port"]!.GetValue<string>()))
            {
                return Results.BadRequest(new { error = "port is required." });
            }

            state.Settings["serialPort"] = body["port"]!.GetValue<string>();
            state.Settings["baudRate"] = body["baudRate"]?.GetValue<int>() ?? 115200;
            return Results.Json(state.Settings);
        });
        management.MapGet("/printers", () =>
        {
            var port = state.SerialPort;
            return Results.Json(port is null
                ? Array.Empty<object>()
                : [new { name = $"{state.Product} printer", port, online = BridgeState.SerialPorts().Contains(port) }]);
        });
        management.MapGet("/status", () => Results.Json(new
        {
            product = state.Product,
            component = $"brilelor-{state.Product}-bridge",
            version = BridgeState.Version,
            startedAtUtc = state.StartedAt,
            uptimeSeconds = (long)(DateTimeOffset.UtcNow - state.StartedAt).TotalSeconds,
            printerReady = state.SerialPort is { } port && BridgeState.SerialPorts().Contains(port),
            queued = state.Operations.Values.Count(operation => operation.State == "failed")
        }));
        management.MapGet("/diagnostics", () => Results.Json(new
        {
            serialPorts = BridgeState.SerialPorts(),
            configuredPort = state.SerialPort,
            operations = state.Operations.Values.GroupBy(operation => operation.State)
                .ToDictionary(group => group.Key, group => group.Count())
        }));
        management.MapGet("/print-queue", () => Results.Json(state.Operations.Values
            .Where(operation => operation.State == "failed").OrderBy(operation => operation.CreatedAtUtc)));
        management.MapGet("/operations/{id:guid}", (Guid id) =>
            state.Operations.TryGetValue(id, out var operation) ? Results.Json(operation) : Results.NotFound());
        management.MapPost("/test-print", () =>
        {
            var operation = state.Print(new Operation(Guid.NewGuid(), $"job_{Interlocked.Increment(ref state.NextJob)}",
                "test-print", "queued", null, DateTimeOffset.UtcNow));
            return Results.Json(operation, statusCode: operation.State == "completed" ? 200 : 409);
        });
        management.MapPost("/print-queue/{token}/retry", (string token) =>
        {
            var operation = state.Operations.Values.FirstOrDefault(candidate => candidate.Token == token && candidate.State == "failed");
            return operation is null ? Results.NotFound() : Results.Json(state.Print(operation));
        });
        management.MapPost("/operations/{id:guid}/resolve", (Guid id) =>
        {
            if (!state.Operations.TryGetValue(id, out var operation))
            {
                return Results.NotFound();
            }

            state.Operations[id] = operation with { State = "resolved" };
            return Results.Json(state.Operations[id]);
        });
        // No release server is reachable from the stand-in, so an update check ends as unavailable.
        management.MapGet("/updates/status", () => Results.Json(state.UpdateStatus()));
        management.MapPost("/updates/check", () =>
        {
            state.LastUpdateCheck = DateTimeOffset.UtcNow;
            return Results.Json(state.UpdateStatus());
        });
    }

    // The Maria management service: its status names the authorised profile; the stats of that profile are the
    // stand-in's print operations, for requests signed with the app secret over "timestamp\npath".
    private static void MapMariaManagementService(WebApplication app, BridgeState state, int port, string appSecret, int profileId)
    {
        var service = app.MapGroup("/api").RequireHost($"*:{port}");
        service.MapGet("/bridge-status", () => Results.Json(new
        {
            status = "ready",
            brilelorAccess = new { profiles = new[] { new { id = profileId } } }
        }));
        service.MapGet("/bridge-management/profiles/{id:int}/stats", (int id, HttpRequest request) =>
        {
            var timestamp = request.Headers["X-Brilelor-App-Timestamp"].ToString();
            var signature = request.Headers["X-Brilelor-App-Signature"].ToString();
            var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(appSecret),
                Encoding.UTF8.GetBytes($"{timestamp}\n{request.Path}"))).ToLowerInvariant();
            if (!long.TryParse(timestamp, out var milliseconds)
                || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - milliseconds) > 300_000
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(signature), Encoding.UTF8.GetBytes(expected)))
            {
                return Results.Json(new { error = "Signature does not verify." }, statusCode: StatusCodes.Status401Unauthorized);
            }

            if (id != profileId)
            {
                return Results.NotFound(new { error = $"Profile {id} is not authorised." });
            }

            // Every print job is queued first; completed and failed are its current outcome.
            var operations = state.Operations.Values.ToList();
            return Results.Json(new
            {
                profileId = id,
                queued = operations.Count,
                completed = operations.Count(operation => operation.State == "completed"),
                failed = operations.Count(operation => operation.State == "failed")
            });
        });
    }
}

public sealed record Operation(Guid Id, string Token, string Kind, string State, string? Error, DateTimeOffset CreatedAtUtc);

public sealed class BridgeState(string product)
{
    public const string Version = "0.0.0-standin";
    public int NextJob;
    public string Product { get; } = product;
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastUpdateCheck { get; set; }
    public JsonObject Settings { get; set; } = new() { ["serialPort"] = null, ["baudRate"] = 115200 };
    public ConcurrentDictionary<Guid, Operation> Operations { get; } = new();

    public string? SerialPort => Settings["serialPort"]?.GetValueKind() == JsonValueKind.String
        ? Settings["serialPort"]!.GetValue<string>()
        : null;

    public static string[] SerialPorts() => OperatingSystem.IsWindows() || !Directory.Exists("/dev")
        ? []
        : Directory.GetFiles("/dev", "tty*").Where(path => path.StartsWith("/dev/ttyS") || path.StartsWith("/dev/ttyUSB") || path.StartsWith("/dev/ttyACM"))
            .Order().ToArray();

    /// <summary>
    /// Nothing is written to the port. The outcome depends only on whether the configured path is
    /// among the /dev tty devices that SerialPorts lists. On Windows that list is always empty, so
    /// every print and retry fails there as not configured or not present.
    /// </summary>
    public Operation Print(Operation operation)
    {
        var done = SerialPort is { } port && SerialPorts().Contains(port)
            ? operation with { State = "completed", Error = null }
            : operation with { State = "failed", Error = SerialPort is null ? "Serial port is not configured." : $"Serial port {SerialPort} is not present." };
        Operations[done.Id] = done;
        return done;
    }

    public object UpdateStatus() => new
    {
        status = "unavailable",
        currentVersion = Version,
        lastCheckAtUtc = LastUpdateCheck,
        message = "The stand-in has no release server."
    };
}
