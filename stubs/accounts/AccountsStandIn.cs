// Stand-in for the sign-in service (see Program.cs): accounts live in memory, passwords are kept
// as PBKDF2 hashes, every answer is computed from the request and that state.
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Brilelor.Stubs.Accounts;

public static class AccountsStandIn
{
    public const string RoutePrefix = "/api/v1/public/auth";

    /// <summary>
    /// Builds the app. Settings: port (0 picks a free one), ca-out (file for the CA certificate PEM).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue("port", 5443);
        var (ca, server) = CreateCertificates();
        if (builder.Configuration["ca-out"] is { Length: > 0 } caOut)
            File.WriteAllText(caOut, ca.ExportCertificatePem());
        builder.WebHost.ConfigureKestrel(options =>
            options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(server)));
        builder.Services.AddSingleton(new AccountBook());
        builder.Services.AddSingleton(new CaCertificate(ca));
        var app = builder.Build();

        var auth = app.MapGroup(RoutePrefix);
        // PartnerCode is bound from the request but never read here.
        auth.MapPost("/register", (RegisterRequest request, AccountBook book) =>
        {
            if (!IsEmail(request.Email) || string.IsNullOrWhiteSpace(request.FirstName) || string.IsNullOrWhiteSpace(request.LastName)
                || request.Password is not { Length: >= 6 })
                return Results.BadRequest(new { message = "Invalid registration data." });
            var account = book.Register(request.Email!, $"{request.FirstName!.Trim()} {request.LastName!.Trim()}", request.Password);
            return account is null
                ? Results.Conflict(new { message = "An account with this e-mail already exists." })
                : Results.Created($"{RoutePrefix}/accounts/{account.Id}", new { id = account.Id, message = $"Account created for {account.Email}." });
        });
        auth.MapPost("/login", (LoginRequest request, AccountBook book) =>
        {
            if (!IsEmail(request.Email) || string.IsNullOrEmpty(request.Password))
                return Results.BadRequest(new { message = "E-mail and password are required." });
            var account = book.Find(request.Email!);
            if (account is null || !account.Verify(request.Password))
                return Results.Unauthorized();
            var expiresAt = DateTimeOffset.UtcNow.AddHours(8);
            return Results.Ok(new
            {
                accessToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                expiresAt = expiresAt.ToString("O"),
                user = new { id = account.Id, email = account.Email, name = account.Name },
            });
        });
        auth.MapPost("/password/reset-request", (ResetRequest request, AccountBook book) =>
        {
            if (!IsEmail(request.Email))
                return Results.BadRequest(new { message = "A valid e-mail is required." });
            // The answer does not say whether the address is registered; known ones get a reset token.
            book.RequestReset(request.Email!);
            // Nothing is sent despite this message: the reset token is only kept on the account,
            // and no route here reads or consumes it.
            return Results.Accepted(value: new { message = "Reset instructions sent if the address is registered." });
        });
        return app;
    }

    private static bool IsEmail(string? value) => !string.IsNullOrWhiteSpace(value) && new EmailAddressAttribute().IsValid(value);

    /// <summary>
    /// A CA certificate and a server certificate it issues for 127.0.0.1 and localhost.
    /// </summary>
    private static (X509Certificate2 Ca, X509Certificate2 Server) CreateCertificates()
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=Brilelor accounts stand-in CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        using var ca = caRequest.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30));

        using var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var serverRequest = new CertificateRequest("CN=127.0.0.1", serverKey, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        serverRequest.CertificateExtensions.Add(names.Build());
        serverRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        serverRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        serverRequest.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var issued = serverRequest.Create(ca, now.AddMinutes(-5), now.AddDays(29), RandomNumberGenerator.GetBytes(12));
        using var withKey = issued.CopyWithPrivateKey(serverKey);
        // Re-imported from PKCS#12 so the TLS stack gets a persisted private key.
        var server = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        return (X509CertificateLoader.LoadCertificate(ca.RawData), server);
    }
}

public sealed record CaCertificate(X509Certificate2 Certificate);

public sealed record RegisterRequest(string? Email, string? FirstName, string? LastName, string? Password, string? PartnerCode);

public sealed record LoginRequest(string? Email, string? Password);

public sealed record ResetRequest(string? Email);

public sealed class Account(string id, string email, string name, byte[] salt, byte[] hash)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public string Name { get; } = name;
    public string? ResetToken { get; set; }

    public bool Verify(string password) =>
        CryptographicOperations.FixedTimeEquals(AccountBook.Hash(password, salt), hash);
}

public sealed class AccountBook
{
    private readonly ConcurrentDictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);

    public Account? Register(string email, string name, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account(Guid.NewGuid().ToString("N"), email.Trim().ToLowerInvariant(), name, salt, Hash(password, salt));
        return _accounts.TryAdd(account.Email, account) ? account : null;
    }

    public Account? Find(string email) => _accounts.GetValueOrDefault(email.Trim());

    public void RequestReset(string email)
    {
        if (Find(email) is { } account)
            account.ResetToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    }

    internal static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
