// Stand-in for the tax service's (DPS) fiscal server, written from the Brilelor client's callers.
// It keeps registrars, shifts and documents from a seed file, unwraps the signed (CMS) requests,
// takes the signer's tax id from the certificate, checks ownership and shift rules and assigns
// local and fiscal numbers. Every answer is computed from that state; nothing is canned.
// Start: dotnet run --project stubs/dps -- --urls http://127.0.0.1:5099 --seed "$PWD/stubs/dps/seed.example.json" [--state file]
using System.Text;
using Brilelor.Stubs.Dps;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var builder = WebApplication.CreateBuilder(args);
var server = FiscalServer.Load(
    builder.Configuration["seed"] ?? throw new InvalidOperationException("Pass the seed file: --seed <file.json>."),
    builder.Configuration["state"]);
var app = builder.Build();

// Tax:BaseUrl may carry a path (".../fs"); the last segment names the endpoint.
app.MapPost("{**path}", async (HttpContext context, string? path) =>
{
    using var buffer = new MemoryStream();
    await context.Request.Body.CopyToAsync(buffer, context.RequestAborted);
    var endpoint = (path ?? string.Empty).TrimEnd('/').Split('/')[^1];
    try
    {
        return endpoint switch
        {
            "cmd" => server.Command(buffer.ToArray()),
            "doc" => server.Document(buffer.ToArray()),
            "pck" => server.Package(buffer.ToArray()),
            _ => Results.NotFound(),
        };
    }
    catch (DpsFault fault)
    {
        return Results.Text($"Код помилки: {fault.Code} {fault.Token}\r\n{fault.Message}", "text/plain; charset=utf-8", Encoding.UTF8, 400);
    }
});
app.Run();
