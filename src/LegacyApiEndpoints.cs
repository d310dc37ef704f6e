using System.Text.Json;

namespace Brilelor.Windows.Infrastructure;

public sealed record LegacyApiOperation(string Path, string Method, string Summary, string? Tag = null);

public static class LegacyApiEndpoints
{
    //Это множество поддерживаемых HTTP-методов
    private static readonly HashSet<string> SupportedMethods = new(StringComparer.OrdinalIgnoreCase)
        { "GET", "POST", "PUT", "PATCH", "DELETE", "OPTIONS", "HEAD", "TRACE", "CONNECT" };
    //Делается перебор операций из open api в список
    public static IReadOnlyList<LegacyApiOperation> ReadOperations(string openApiFile)
    {
        // Reads the whole file. A missing "paths" property throws from GetProperty.
        using var document = JsonDocument.Parse(File.ReadAllBytes(openApiFile));
        JsonElement paths = document.RootElement.GetProperty("paths");
        var operations = new List<LegacyApiOperation>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        //Переборка всех эндпоинтов со значениями через ObjectEnumerator
        foreach (JsonProperty path in paths.EnumerateObject())
        {
            // Route templates are built from these names, so each must start with '/'.
            if (!path.Name.StartsWith("/", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"OpenAPI path must start with '/': {path.Name}");
            }

            foreach (JsonProperty method in path.Value.EnumerateObject())
            {
                //Проверка на метод и дубликаты, под конец operations.Add добавляет операцию в список,
                //если метод неподдерживаемый или повторяется, активируется exception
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

                string? summary = method.Value.TryGetProperty("summary", out var p0) ? p0.GetString() : null;
                // Only the first tag is kept, and an empty tags array gives no tag.
                string? tag = method.Value.TryGetProperty("tags", out var p1) &&
                               p1.ValueKind == JsonValueKind.Array && p1.GetArrayLength() > 0
                    ? p1[0].GetString()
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
        //Связь эндпоинта из openapi к route: обработчик или ответ 501, если обработчика нет
        foreach (LegacyApiOperation operation in ReadOperations(openApiFile))
        {
            // Each endpoint closes over its own operation.
            LegacyApiOperation captured = operation;
            // When no handler is given, or it returns null, the request gets a 501 problem
            // response.
            Func<HttpContext, Task<IResult>> endpointHandler = context => handler?.Invoke(context, captured) ??
                                                                          Task.FromResult(Unimplemented(captured));
            var builder = app.MapMethods(operation.Path, [operation.Method], endpointHandler);
            // Only the POST cash-in and cash-out routes declare an OperatorCashResult 200
            // response.
            if (operation.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                operation.Path is "/api/Cash/CashIn" or "/api/Cash/CashOut")
            {
                builder.Produces<OperatorCashResult>(StatusCodes.Status200OK, "application/json");
            }
            //Вывод краткого описания операций
            if (!string.IsNullOrWhiteSpace(operation.Summary))
            {
                builder.WithSummary(operation.Summary);
            }
            //Тегирование, типо "каталог/категория"
            if (!string.IsNullOrWhiteSpace(operation.Tag))
            {
                builder.WithTags(operation.Tag);
            }

            //Такая метадата для сваггера, типо замок входов и тому подобное
            builder.WithMetadata(new OpenApiEndpointMetadata(!OpenApiEndpointMetadata.IsOpenLegacyOperation(operation)));
        }
    }
    //Вернуть проблемку чтоб именно посмотрели, если конечная точка не реализована
    public static IResult Unimplemented(LegacyApiOperation operation) => Results.Problem(
        detail: $"'{operation.Method} {operation.Path}' is documented but its business behavior is not available in this service.",
        title: "Legacy API operation is not implemented", statusCode: StatusCodes.Status501NotImplemented);
}
