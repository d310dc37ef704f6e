/*
 * Immutable record naming a fiscal document by id, local number, type, class and check type.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Brilelor.Windows.Infrastructure;

public sealed record UncertainFiscalDocument(
    string Id,
    string DocumentType,
    long LocalNumber,
    string DocumentClass,
    string CheckDocumentType);
