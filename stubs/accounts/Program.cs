// Stand-in for the sign-in service the app reaches through PublicAuth:BaseUrl, written from the
// app's callers (register, login, password reset request under /api/v1/public/auth/).
// It serves https on 127.0.0.1 with a certificate made at start-up by its own test CA, whose
// PEM it writes to --ca-out so the run can trust it (SSL_CERT_FILE).
// Start: dotnet run --project stubs/accounts -- --port 5443 --ca-out /tmp/accounts-ca.pem
using Brilelor.Stubs.Accounts;

var app = AccountsStandIn.Create(args);
app.Run();
