/*
 * Parses both JSON texts, overlays the legacy contract's operation details onto the generated tree
 * in place, and serializes the result as indented JSON. An operation is merged only when its path
 * and HTTP method exist in both documents. Legacy parameters, request bodies and response content
 * replace the generated ones. In the components, generated entries win and legacy entries only
 * fill names that are missing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Carries the operation contract of the legacy OpenAPI document into the generated document:
/// parameters, request body and response content, and the components the generated document
/// lacks.
/// </summary>
public static class LegacyApiOpenApiMerger
{
    /// <summary>
    /// Only these keys are replaced as whole values; responses go through MergeResponseContracts so
    /// that each status code is merged on its own.
    /// </summary>
    private static readonly string[] OperationContractProperties =
    [
        "parameters",
        "requestBody"
    ];

    /// <summary>
    /// Merges the generated document with the legacy contract and returns the result as
    /// indented JSON.
    /// </summary>
    /// <exception cref="InvalidDataException">The document or the contract is not a JSON object.</exception>
    public static string Merge(
        string generatedDocumentJson,
        string legacyContractJson)
    {
        // Malformed JSON makes Parse throw a JsonException, while valid JSON that is an array, a
        // scalar or the literal null fails the pattern and throws here.
        if (JsonNode.Parse(generatedDocumentJson) is not JsonObject generatedDocument)
        {
            throw new InvalidDataException(
                "Generated OpenAPI document is not a JSON object.");
        }

        if (JsonNode.Parse(legacyContractJson) is not JsonObject legacyContract)
        {
            throw new InvalidDataException(
                "Legacy OpenAPI contract is not a JSON object.");
        }

        MergeOperationContracts(generatedDocument, legacyContract);
        MergeComponents(generatedDocument, legacyContract);

        return generatedDocument.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    private static void MergeOperationContracts(
        JsonObject generatedDocument,
        JsonObject legacyContract)
    {
        // A missing or non-object paths section on either side is not an error; only the operation
        // merge is skipped.
        if (generatedDocument["paths"] is not JsonObject generatedPaths
            || legacyContract["paths"] is not JsonObject legacyPaths)
        {
            return;
        }

        foreach (var (path, legacyPathNode) in legacyPaths)
        {
            // Paths that exist only in the legacy contract are never added, and the same holds for
            // methods below.
            if (legacyPathNode is not JsonObject legacyOperations
                || generatedPaths[path] is not JsonObject generatedOperations)
            {
                continue;
            }

            foreach (var (method, legacyOperationNode) in legacyOperations)
            {
                if (legacyOperationNode is not JsonObject legacyOperation
                    || generatedOperations[method] is not JsonObject generatedOperation)
                {
                    continue;
                }

                foreach (var property in OperationContractProperties)
                {
                    if (!legacyOperation.TryGetPropertyValue(
                            property,
                            out var contract))
                    {
                        continue;
                    }

                    // DeepClone is needed because a JsonNode can have only one parent. An explicit
                    // JSON null in the legacy operation sets the generated property to null
                    // instead of removing it.
                    generatedOperation[property] = contract?.DeepClone();
                }

                MergeResponseContracts(generatedOperation, legacyOperation);
            }
        }
    }

    private static void MergeResponseContracts(
        JsonObject generatedOperation,
        JsonObject legacyOperation)
    {
        if (legacyOperation["responses"] is not JsonObject legacyResponses)
        {
            return;
        }

        // A responses value that is absent or is not an object is replaced by an empty object.
        var generatedResponses = generatedOperation["responses"] as JsonObject;
        if (generatedResponses is null)
        {
            generatedResponses = [];
            generatedOperation["responses"] = generatedResponses;
        }

        foreach (var (statusCode, legacyResponseNode) in legacyResponses)
        {
            if (legacyResponseNode is not JsonObject legacyResponse)
            {
                continue;
            }

            // The indexer returns null both for a missing content key and for a JSON null, so
            // legacy responses without content add nothing.
            var content = legacyResponse["content"];
            if (content is null)
            {
                continue;
            }

            // Example: legacy has 200 and 404 with content and generated has only 200. The 200
            // response keeps its own description and only its content is swapped, while 404 is
            // copied whole.
            if (generatedResponses[statusCode] is JsonObject generatedResponse)
            {
                generatedResponse["content"] = content.DeepClone();
            } else
            {
                generatedResponses[statusCode] = legacyResponse.DeepClone();
            }
        }
    }

    private static void MergeComponents(
        JsonObject generatedDocument,
        JsonObject legacyContract)
    {
        if (legacyContract["components"] is not JsonObject legacyComponents)
        {
            return;
        }

        if (generatedDocument["components"] is not JsonObject generatedComponents)
        {
            generatedComponents = [];
            generatedDocument["components"] = generatedComponents;
        }

        foreach (var (category, legacyCategoryNode) in legacyComponents)
        {
            if (legacyCategoryNode is not JsonObject legacyCategory)
            {
                continue;
            }

            // A generated category that is not an object is overwritten by an empty object, and
            // its old value is lost.
            if (generatedComponents[category] is not JsonObject generatedCategory)
            {
                generatedCategory = [];
                generatedComponents[category] = generatedCategory;
            }

            foreach (var (schemaName, schema) in legacyCategory)
            {
                // On a name collision the generated entry is kept.
                if (!generatedCategory.ContainsKey(schemaName))
                {
                    generatedCategory[schemaName] = schema?.DeepClone();
                }
            }
        }
    }
}
