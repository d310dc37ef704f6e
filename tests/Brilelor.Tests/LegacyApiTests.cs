using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Brilelor.Stubs.KeyTool;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Brilelor.Tests;

// The legacy cashier API (bearer token) through the real Program, with stubs/accounts, stubs/dps and
// the stand-in uapki.dll; the licence server cannot be reached.
[Collection(nameof(ProgramTests))]
public sealed class LegacyApiTests : IClassFixture<ProgramStandIns>, IDisposable
{
    private const string Origin = "http://127.0.0.1:11000";
    private const string CashierPassword = "kasyr-pass-1";
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "brilelor-legacy-" + Guid.NewGuid().ToString("N"));
    private readonly ProgramStandIns _standIns;
    private readonly WebApplicationFactory<Program> _factory;

    public LegacyApiTests(ProgramStandIns standIns)
    {
        _standIns = standIns;
        _factory = standIns.CreateApp(_dataDirectory);
    }

    public void Dispose()
    {
        _factory.Dispose();
        if (Directory.Exists(_dataDirectory))
            Directory.Delete(_dataDirectory, recursive: true);
    }

    private HttpClient Client()
    {
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(Origin), AllowAutoRedirect = false });
        client.DefaultRequestHeaders.Add("Origin", Origin);
        return client;
    }

    private static async Task<string> Body(HttpResponseMessage response, HttpStatusCode expected)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        return body;
    }

    /// <summary>The owner imports a key in the cabinet and creates the cashier kasyr1 on the register.</summary>
    private async Task CreateCashier(string email, string fiscalNumber = "4000000001")
    {
        var owner = Client();
        await Body(await owner.PostAsJsonAsync("/api/auth/register", new { email, firstName = "Тарас", lastName = "Тестовий", password = "secret-1" }), HttpStatusCode.Created);
        await Body(await owner.PostAsJsonAsync("/api/public/auth/login", new { email, password = "secret-1" }), HttpStatusCode.OK);
        var ca = TestKeyIssuer.LoadCa(Path.Combine(_standIns.Root, "stubs", "keytool", "test-ca.pem"));
        var key = TestKeyIssuer.Issue(ca, "1234567890", "Тестовий Тарас Петрович", "Ключ-пароль-1");
        var file = new ByteArrayContent(key.Pkcs12);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/x-pkcs12");
        var imported = JsonNode.Parse(await Body(await owner.PostAsync("/api/companies/from-key",
            new MultipartFormDataContent { { file, "privatePart", "key.p12" }, { new StringContent("Ключ-пароль-1"), "password" } }), HttpStatusCode.Created))!;
        var companyId = (string)imported["company"]!["id"]!;
        var workspace = JsonNode.Parse(await Body(await owner.GetAsync($"/api/companies/{companyId}/workspace"), HttpStatusCode.OK))!;
        var registerId = (string)workspace["registers"]!.AsArray().First(register => (string?)register!["fiscalNumber"] == fiscalNumber)!["id"]!;
        var certificateId = (string)workspace["certificates"]![0]!["id"]!;
        await Body(await owner.PostAsJsonAsync($"/api/companies/{companyId}/users",
            new { username = "kasyr1", password = CashierPassword, certificateId, fiscalRegisterId = registerId }), HttpStatusCode.OK);
    }

    private async Task<(HttpClient Client, JsonNode Token)> LoggedInCashier(long fiscalNumber = 4000000001)
    {
        var client = Client();
        var token = JsonNode.Parse(await Body(await client.PostAsJsonAsync("/api/Auth/Login",
            new { userName = "kasyr1", password = CashierPassword, prroFiscalNumber = fiscalNumber }), HttpStatusCode.OK))!;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["accessToken"]!);
        return (client, token);
    }

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    private const string Sale = """
        {"totalAmount":51.00,"products":[{"name":"Кава","quantity":2,"price":25.50,"taxLetters":"А"}],
         "paymentInfos":[{"paymentType":0,"paid":51.00}]}
        """;

    [Fact]
    public async Task CashierLogsInAndRunsAShiftOnTheTaxServer()
    {
        await CreateCashier("legacy@brilelor.test");
        var anonymous = Client();
        await Body(await anonymous.GetAsync("/api/PRRO/GetInfo"), HttpStatusCode.Unauthorized);
        await Body(await anonymous.PostAsJsonAsync("/api/Auth/Login", new { userName = "kasyr1", password = "wrong-pass", prroFiscalNumber = 4000000001 }), HttpStatusCode.Unauthorized);
        await Body(await anonymous.PostAsJsonAsync("/api/Auth/Login", new { userName = "kasyr1", password = CashierPassword }), HttpStatusCode.Unauthorized);
        var (cashier, token) = await LoggedInCashier();
        Assert.Equal("bearer", (string?)token["tokenType"]);

        var shiftId = await Body(await cashier.GetAsync("/api/Shift/Open"), HttpStatusCode.OK);
        Assert.True(long.Parse(shiftId) > 0, shiftId);
        var info = JsonNode.Parse(await Body(await cashier.GetAsync("/api/PRRO/GetInfo"), HttpStatusCode.OK))!;
        Assert.Equal(4000000001, (long)info["prroFiscalNumber"]!);
        var check = await Body(await cashier.PostAsync("/api/Receipt/Create", Json(Sale)), HttpStatusCode.OK);
        Assert.False(string.IsNullOrWhiteSpace(check));
        var receiptText = await Body(await cashier.PostAsync("/api/Receipt/GetTxt", Json($$"""{"receiptFiscalNumber":"{{check}}"}""")), HttpStatusCode.OK);
        Assert.Contains("Кава", receiptText);
        var xReport = await Body(await cashier.PostAsync("/api/SalesReport/GetTxtXReport", Json("{}")), HttpStatusCode.OK);
        Assert.Contains("X-ЗВІТ", xReport);
        Assert.Contains("51,00", xReport);
        await Body(await cashier.GetAsync("/api/Shift/Close"), HttpStatusCode.OK);
        var zReport = JsonNode.Parse(await Body(await cashier.PostAsync("/api/SalesReport/GetZReport", Json(shiftId)), HttpStatusCode.OK))!;
        Assert.Equal((long.Parse(shiftId), 51m), ((long)zReport["shiftId"]!, (decimal)zReport["sumReal"]!["totalSumReal"]!));
        var zText = await Body(await cashier.PostAsync("/api/SalesReport/GetTxtZReport", Json($$"""{"shiftId":{{shiftId}}}""")), HttpStatusCode.OK);
        Assert.Contains("Z-ЗВІТ", zText);

        // The refresh token works once; after logout the access token is refused.
        var refreshed = JsonNode.Parse(await Body(await anonymous.GetAsync($"/api/Auth/Refresh/{token["refreshToken"]}"), HttpStatusCode.OK))!;
        await Body(await anonymous.GetAsync($"/api/Auth/Refresh/{token["refreshToken"]}"), HttpStatusCode.Unauthorized);
        await Body(await cashier.GetAsync("/api/PRRO/GetInfo"), HttpStatusCode.Unauthorized);
        cashier.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)refreshed["accessToken"]!);
        await Body(await cashier.GetAsync("/api/PRRO/GetReceiptHeader"), HttpStatusCode.OK);
        await Body(await cashier.PostAsync("/api/Auth/Logout", null), HttpStatusCode.OK);
        await Body(await cashier.GetAsync("/api/PRRO/GetReceiptHeader"), HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task AKeyedMutationRunsOnceAndIsReplayed()
    {
        // The other register of the same taxpayer, so the stand-in's shift on 4000000001 is not in the way.
        await CreateCashier("keyed@brilelor.test", "4000000002");
        var (cashier, _) = await LoggedInCashier(4000000002);
        await Body(await cashier.GetAsync("/api/Shift/Open"), HttpStatusCode.OK);
        var key = Guid.NewGuid().ToString("N");
        HttpRequestMessage Keyed(string json, string idempotencyKey) => new(HttpMethod.Post, "/api/Receipt/Create")
        { Content = Json(json), Headers = { { "Idempotency-Key", idempotencyKey } } };

        var first = await Body(await cashier.SendAsync(Keyed(Sale, key)), HttpStatusCode.OK);
        Assert.Equal(first, await Body(await cashier.SendAsync(Keyed(Sale, key)), HttpStatusCode.OK));
        await Body(await cashier.SendAsync(Keyed(Sale.Replace("51.00", "52.00"), key)), HttpStatusCode.Conflict);
        await Body(await cashier.SendAsync(Keyed(Sale, "not-a-guid")), HttpStatusCode.BadRequest);
        var status = JsonNode.Parse(await Body(await cashier.GetAsync($"/api/maria/operations/{key}"), HttpStatusCode.OK))!;
        Assert.Equal("completed", (string?)status["status"]);
        Assert.Equal(first, status["result"]!.ToJsonString());
        await Body(await cashier.GetAsync($"/api/maria/operations/{Guid.NewGuid():N}"), HttpStatusCode.NotFound);

        // A rounded sale: the receipt JSON carries its rounding.
        var rounded = await Body(await cashier.SendAsync(Keyed(Sale.Replace("51.00,", "51.00,\"noRoundAmount\":50.98,\"roundSum\":0.02,")
            .Replace("25.50", "25.49"), Guid.NewGuid().ToString("N"))), HttpStatusCode.OK);
        var receipt = JsonNode.Parse(await Body(await cashier.PostAsync("/api/Receipt/Get", Json($$"""{"receiptFiscalNumber":"{{rounded}}"}""")), HttpStatusCode.OK))!;
        Assert.Equal((51m, 0.02m, 50.98m), ((decimal)receipt["totalSum"]!, (decimal)receipt["roundSum"]!, (decimal)receipt["noRoundSum"]!));
        // A third sale uses the last licence grace operation of the shift; past it the answer is 503, which is
        // not stored, so a retry under the same key runs again instead of being refused as pending.
        await Body(await cashier.SendAsync(Keyed(Sale, Guid.NewGuid().ToString("N"))), HttpStatusCode.OK);
        var unavailable = Guid.NewGuid().ToString("N");
        await Body(await cashier.SendAsync(Keyed(Sale, unavailable)), HttpStatusCode.ServiceUnavailable);
        await Body(await cashier.SendAsync(Keyed(Sale, unavailable)), HttpStatusCode.ServiceUnavailable);
    }

    [Fact]
    public async Task AnOperationWithoutBehaviourAnswers501()
    {
        await CreateCashier("unimplemented@brilelor.test");
        var (cashier, token) = await LoggedInCashier();

        // Listed in v1_API.json: business units for a hardware key (KeyType 1) are not handled here.
        var units = await cashier.PostAsync("/api/Certificates/GetBusinessUnitsFromPrivateKey",
            new MultipartFormDataContent { { new StringContent("1"), "KeyType" } });
        Assert.Contains("is documented but its business behavior is not available", await Body(units, HttpStatusCode.NotImplemented));
        // Any other operation Map hands over from the file is one the handler does not dispatch on.
        var context = new DefaultHttpContext { RequestServices = _factory.Services };
        context.Request.Headers.Authorization = "Bearer " + token["accessToken"];
        var result = await _factory.Services.GetRequiredService<FiscalLegacyApi>()
            .HandleAsync(context, new LegacyApiOperation("/api/Receipt/Unlisted", "POST", "Не реалізовано"));
        context.Response.Body = new MemoryStream();
        await result.ExecuteAsync(context);
        Assert.Equal(StatusCodes.Status501NotImplemented, context.Response.StatusCode);
    }

    [Theory]
    [InlineData("""{"openapi":"3.0.1"}""", typeof(KeyNotFoundException))]
    [InlineData("""{"paths":{}}""", typeof(InvalidDataException))]
    [InlineData("""{"paths":{"api/Shift/Open":{"get":{}}}}""", typeof(InvalidDataException))]
    [InlineData("""{"paths":{"/api/Shift/Open":{"parameters":[]}}}""", typeof(InvalidDataException))]
    [InlineData("""{"paths":{"/api/Shift/Open":{"get":{}},"/api/shift/open":{"GET":{}}}}""", typeof(InvalidDataException))]
    public void AnOpenApiFileTheMappingCannotUseIsRejected(string json, Type expected)
    {
        var file = Path.Combine(Path.GetTempPath(), "brilelor-openapi-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, json);
        try { Assert.IsType(expected, Record.Exception(() => LegacyApiEndpoints.ReadOperations(file))); }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task SwaggerHoldsTheCabinetAndTheLegacyOperations()
    {
        var swagger = JsonNode.Parse(await Body(await Client().GetAsync("/swagger/v1/swagger.json"), HttpStatusCode.OK))!;
        var paths = swagger["paths"]!.AsObject();

        Assert.True(paths.ContainsKey("/api/companies"));
        Assert.True(paths.ContainsKey("/api/companies/from-key"));
        Assert.Equal("Вхід касира, видає bearer-токен", (string?)paths["/api/Auth/Login"]!["post"]!["summary"]);
        Assert.NotNull(paths["/api/Shift/Open"]!["get"]);
        Assert.NotNull(paths["/api/SalesReport/GetTxtXReport"]!["post"]);
        // Only login, refresh and logout are documented without the bearer requirement.
        Assert.NotNull(paths["/api/Receipt/Create"]!["post"]!["security"]);
        Assert.Null(paths["/api/Auth/Login"]!["post"]!["security"]);
    }
}
