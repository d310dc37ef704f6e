/*
 * Talks to the Brilelor server over HTTP to check a license and to submit shift-closure reports.
 * CheckLicenseAsync posts the request as JSON and then checks each response field strictly,
 * throwing InvalidDataException for malformed values instead of returning them.
 * SubmitShiftClosureAsync posts a report with a bearer token and uses the report id as the
 * idempotency key; it treats 200, 201 and a conflict recognized as the same report as success.
 * Other error statuses become a BrilelorApiException carrying any Retry-After delay. Both methods
 * share one HttpClient, the endpoints and the serializer options.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brilelor.Windows.Infrastructure;

public sealed class BrilelorApiClient
{
	/// <summary>
	/// Web defaults give camelCase names, and null members are left out of request bodies rather
	/// than sent as null.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
	{
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	};
	/// <summary>
	/// Largest licenseTicket accepted from the server, so a ticket of 4097 characters is rejected.
	/// </summary>
	public const int MaxLicenseTicketLength = 4096;

	private readonly HttpClient httpClient;
	private readonly BrilelorServerEndpoints endpoints;

	/// <summary>
	/// Neither argument is checked for null, and the HttpClient is used for every request but never
	/// disposed by this class.
	/// </summary>
	public BrilelorApiClient(HttpClient httpClient, BrilelorServerEndpoints endpoints)
	{
		this.httpClient = httpClient;
		this.endpoints = endpoints;
	}

	public async Task<BrilelorLicenseResponse> CheckLicenseAsync(BrilelorLicenseRequest licenseRequest, CancellationToken cancellationToken)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, endpoints.License)
		{
			Content = JsonContent.Create(licenseRequest, options: JsonOptions)
		};
		using var response = await httpClient.SendAsync(request, cancellationToken);
		// The status is checked before the body is read, so an error body is never parsed.
		if (!response.IsSuccessStatusCode)
		{
			throw CreateResponseException(response);
		}

		await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
		using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
		var root = document.RootElement;
		// 'allowed' is the only required field, so a missing value or a string such as "true"
		// throws.
		if (!root.TryGetProperty("allowed", out var allowed) || allowed.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
		{
			throw new InvalidDataException("Brilelor license response must contain a boolean 'allowed' field.");
		}

		// status and licenseType are lenient: a non-string value becomes null instead of an error,
		// unlike the other fields.
		var status = root.TryGetProperty("status", out var statusElement) && statusElement.ValueKind == JsonValueKind.String ? statusElement.GetString() : null;
		string? paymentLink = root.TryGetProperty("paymentLink", out var paymentLinkElement) && paymentLinkElement.ValueKind == JsonValueKind.String ? paymentLinkElement.GetString() : null;
		// An empty or whitespace link skips the check and is returned as is; otherwise it must be
		// an absolute https URI, so an http link or a relative path throws.
		if (!string.IsNullOrWhiteSpace(paymentLink)
			&& (!Uri.TryCreate(paymentLink, UriKind.Absolute, out var paymentUri) || paymentUri.Scheme != Uri.UriSchemeHttps))
		{
			throw new InvalidDataException("Brilelor license response contains an invalid paymentLink.");
		}

		// Absent or JSON null gives null; any other kind, such as a number, throws.
		string? reportToken = root.TryGetProperty("reportToken", out var tokenElement)
			? tokenElement.ValueKind switch
			{
				JsonValueKind.String => tokenElement.GetString(),
				JsonValueKind.Null => null,
				_ => throw new InvalidDataException("Brilelor license response contains an invalid reportToken."),
			}
			: null;
		// Accepts 1 to 2048 characters with no whitespace, so "" or "a b" throws.
		if (reportToken is not null && (string.IsNullOrWhiteSpace(reportToken) || reportToken.Length > 2048 || reportToken.Any(char.IsWhiteSpace)))
		{
			throw new InvalidDataException("Brilelor license response contains an invalid reportToken.");
		}
		DateTimeOffset? validUntil = null;
		if (root.TryGetProperty("validUntil", out var validUntilElement))
		{
			switch (validUntilElement.ValueKind)
			{
				// The parsed offset is kept and then converted to UTC, so a +02:00 time becomes
				// the same instant two hours earlier on the clock with a zero offset; an
				// unparseable string falls to default and throws.
				case JsonValueKind.String when DateTimeOffset.TryParse(validUntilElement.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedValidUntil):
					validUntil = parsedValidUntil.ToUniversalTime();
					break;
				case JsonValueKind.Null:
					validUntil = null;
					break;
				default:
					throw new InvalidDataException("Brilelor license response contains an invalid validUntil.");
			}
		}
		bool? unlimited = null;
		// Absent or null stays null, which callers can tell apart from false.
		if (root.TryGetProperty("unlimited", out var unlimitedElement))
		{
			unlimited = unlimitedElement.ValueKind switch
			{
				JsonValueKind.True => true,
				JsonValueKind.False => false,
				JsonValueKind.Null => null,
				_ => throw new InvalidDataException("Brilelor license response contains an invalid unlimited flag."),
			};
		}
		string? licenseTicket = root.TryGetProperty("licenseTicket", out var ticketElement)
			? ticketElement.ValueKind switch
			{
				JsonValueKind.String => ticketElement.GetString(),
				JsonValueKind.Null => null,
				_ => throw new InvalidDataException("Brilelor license response contains an invalid licenseTicket."),
			}
			: null;
		if (licenseTicket is not null)
		{
			int ticketLength = licenseTicket.Length;
			// Only ASCII letters, digits, '-', '.' and '_' are allowed, so "a+b" or "a b" throws.
			bool hasOnlyTicketCharacters = licenseTicket.All(static character =>
				char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
			if (ticketLength == 0 || ticketLength > MaxLicenseTicketLength || !hasOnlyTicketCharacters)
			{
				throw new InvalidDataException("Brilelor license response contains an invalid licenseTicket.");
			}
		}
		string? licenseType = root.TryGetProperty("licenseType", out var typeElement) && typeElement.ValueKind == JsonValueKind.String ? typeElement.GetString() : null;
		// GetBoolean cannot throw here because the value kind was checked above.
		return new BrilelorLicenseResponse(allowed.GetBoolean(), status, paymentLink, reportToken, validUntil, unlimited, licenseTicket, licenseType);
	}

	public async Task SubmitShiftClosureAsync(string token, ShiftClosureReport report, CancellationToken cancellationToken)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, endpoints.SubmitShiftClosure);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		// Reusing the report id as the key lets a resent report be recognized, both by the server
		// and by the 409 check below.
		request.Headers.Add("Idempotency-Key", report.ReportId);
		request.Content = JsonContent.Create(report, options: JsonOptions);
		using var response = await httpClient.SendAsync(request, cancellationToken);
		// Only 200 and 201 count as accepted; other 2xx codes such as 204 throw below.
		if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Created)
		{
			return;
		}
		// A 409 counts as success only if its body identifies this report; other conflicts fall
		// through to CreateResponseException.
		if (response.StatusCode == HttpStatusCode.Conflict && await IsIdempotentDuplicateAsync(response, report.ReportId, cancellationToken))
		{
			return;
		}
		if (response.IsSuccessStatusCode)
		{
			throw new InvalidDataException($"Brilelor returned unsupported shift-closure success status {(int)response.StatusCode}.");
		}
		throw CreateResponseException(response);
	}

	/// <summary>
	/// Returns true if the body's reportId matches the sent id exactly, or if status is "duplicate"
	/// in any letter case; a body that is not JSON gives false.
	/// </summary>
	private static async Task<bool> IsIdempotentDuplicateAsync(HttpResponseMessage response, string reportId, CancellationToken cancellationToken)
	{
		try
		{
			await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
			using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
			var root = document.RootElement;
			if (root.TryGetProperty("reportId", out var returnedReportId)
				&& returnedReportId.ValueKind == JsonValueKind.String
				&& string.Equals(returnedReportId.GetString(), reportId, StringComparison.Ordinal))
			{
				return true;
			}
			return root.TryGetProperty("status", out var status)
				&& status.ValueKind == JsonValueKind.String
				&& string.Equals(status.GetString(), "duplicate", StringComparison.OrdinalIgnoreCase);
		}
		catch (JsonException)
		{
			return false;
		}
	}

	/// <summary>
	/// Uses the Retry-After delta if present, otherwise its date minus the current time, so a date
	/// already past gives a negative delay and no header gives null.
	/// </summary>
	private static BrilelorApiException CreateResponseException(HttpResponseMessage response)
	{
		var retryDelay = response.Headers.RetryAfter?.Delta;
		if (retryDelay is null && response.Headers.RetryAfter?.Date is { } retryAt)
		{
			retryDelay = retryAt - DateTimeOffset.UtcNow;
		}
		return new BrilelorApiException(response.StatusCode, retryDelay);
	}
}

/// <summary>
/// Serialized with JsonOptions, so optional members left null are omitted from the request body.
/// </summary>
public sealed record BrilelorLicenseRequest(
	string Email,
	string CompanyName,
	string FiscalNumber,
	string? Nonce = null,
	int? ProtocolVersion = null,
	string? ClientVersion = null);
