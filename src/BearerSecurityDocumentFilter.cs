/*
 * Marks generated OpenAPI operations as needing the Bearer security scheme when their endpoint
 * metadata asks for a bearer token. For each API description it finds the matching document path
 * and HTTP method and replaces that operation's security list. Descriptions without the flag, or
 * with no matching path or operation, are left alone.
 */
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Brilelor.Windows.Infrastructure;

public sealed class BearerSecurityDocumentFilter : IDocumentFilter
{
    public void Apply(OpenApiDocument document, DocumentFilterContext context)
    {
        foreach (var description in context.ApiDescriptions)
        {
            // When several metadata entries are attached, the last one decides.
            var metadata = description.ActionDescriptor.EndpointMetadata
                .OfType<OpenApiEndpointMetadata>()
                .LastOrDefault();
            if (metadata?.RequiresBearerToken != true ||
                string.IsNullOrWhiteSpace(description.RelativePath) ||
                string.IsNullOrWhiteSpace(description.HttpMethod))
            {
                continue;
            }

            // Drops any query part and forces one leading slash, e.g. "api/items?x=1" becomes
            // "/api/items", to match the document's path keys.
            var path = "/" + description.RelativePath.Split('?')[0].TrimStart('/');
            if (!document.Paths.TryGetValue(path, out var item) || item.Operations is null)
            {
                continue;
            }

            var operation = item.Operations
                .Where(entry => entry.Key.ToString().Equals(
                    description.HttpMethod, StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Value)
                .FirstOrDefault();
            if (operation is null)
            {
                continue;
            }

            operation.Security = [
                new OpenApiSecurityRequirement
                {
                    [new OpenApiSecuritySchemeReference("Bearer", document)] = []
                }
            ];
        }
    }
}
