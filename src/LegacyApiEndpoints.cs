using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

public sealed record LegacyApiOperation(string Path, string Method, string Summary, string? Tag = null);

public static class LegacyApiEndpoints
{
    // The HTTP methods an OpenAPI path may declare.
    private static readonly HashSet<string> SupportedMethods = new(StringComparer.OrdinalIgnoreCase)
        { "GET", "POST", "PUT", "PATCH", "DELETE", "OPTIONS", "HEAD", "TRACE", "CONNECT" };
    // Collects the operations of the OpenAPI document into a list.
    public static IReadOnlyList<LegacyApiOperation> ReadOperations(string openApiFile)
    {
        // Reads the whole file. A missing "paths" property throws from GetProperty.
        using var document = JsonDocument.Parse(File.ReadAllBytes(openApiFile));
        JsonElement paths = document.RootElement.GetProperty("paths");
        var operations = new List<LegacyApiOperation>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walks every path object and its operations.
        foreach (JsonProperty path in paths.EnumerateObject())
        {
            // Route templates are built from these names, so each must start with '/'.
            if (!path.Name.StartsWith("/", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"OpenAPI path must start with '/': {path.Name}");
            }

            foreach (JsonProperty method in path.Value.EnumerateObject())
            {
                // An unsupported or repeated method throws; otherwise the operation is added to the
                // list.
                string upperMethod = method.Name.ToUpperInvariant();
                // Any key under a path that is not an HTTP verb, such as "parameters", is rejected
                // rather than skipped.
                if (!SupportedMethods.Contains(upperMethod))
                {
                    throw new InvalidDataException($"Unsupported OpenAPI HTTP method '{method.Name}' for '{path.Name}'.");
                }

                // The key joins the method and path and is compared ignoring case, so "/a" and
                // "/A" with the same verb count as duplicates.
                if (!seen.Add($"{upperMethod} {path.Name}"))
                {
                    throw new InvalidDataException($"Duplicate OpenAPI operation '{upperMethod} {path.Name}'.");
                }

                string? summary = method.Value.TryGetProperty("summary", out var summaryElement) ? summaryElement.GetString() : null;
                // Only the first tag is kept, and an empty tags array gives no tag.
                string? tag = method.Value.TryGetProperty("tags", out var tagsElement) &&
                               tagsElement.ValueKind == JsonValueKind.Array && tagsElement.GetArrayLength() > 0
                    ? tagsElement[0].GetString()
                    : null;
                operations.Add(new LegacyApiOperation(path.Name, upperMethod, summary!, tag));
            }
        }

        // A document with paths but no operations is rejected so that no API is mapped empty.
        if (operations.Count == 0)
        {
            throw new InvalidDataException("The OpenAPI document does not contain any operations.");
        }

        return operations;
    }

    public static void Map(WebApplication app, string openApiFile,
        Func<HttpContext, LegacyApiOperation, Task<IResult>>? handler = null)
    {
        // Maps each OpenAPI operation to a route: the handler, or a 501 response without one.
        foreach (LegacyApiOperation operation in ReadOperations(openApiFile))
        {
            // When no handler is given, or it returns null, the request gets a 501 problem
            // response.
            Func<HttpContext, Task<IResult>> endpointHandler = context => handler?.Invoke(context, operation) ??
                                                                          Task.FromResult(Unimplemented(operation));
            var builder = app.MapMethods(operation.Path, [operation.Method], endpointHandler);
            // Only the POST cash-in and cash-out routes declare an OperatorCashResult 200
            // response.
            if (operation.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                operation.Path is "/api/Cash/CashIn" or "/api/Cash/CashOut")
            {
                builder.Produces<OperatorCashResult>(StatusCodes.Status200OK, "application/json");
            }
            // The operation summary.
            if (!string.IsNullOrWhiteSpace(operation.Summary))
            {
                builder.WithSummary(operation.Summary);
            }
            // The tag, used as a catalogue group.
            if (!string.IsNullOrWhiteSpace(operation.Tag))
            {
                builder.WithTags(operation.Tag);
            }

            // OpenAPI metadata: whether the operation is documented with a bearer token.
            builder.WithMetadata(new OpenApiEndpointMetadata(!OpenApiEndpointMetadata.IsOpenLegacyOperation(operation)));
        }
    }
    // A problem response for a documented endpoint that is not implemented.
    public static IResult Unimplemented(LegacyApiOperation operation) => Results.Problem(
        detail: $"'{operation.Method} {operation.Path}' is documented but its business behavior is not available in this service.",
        title: "Legacy API operation is not implemented", statusCode: StatusCodes.Status501NotImplemented);
}
