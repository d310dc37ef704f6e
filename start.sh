#!/usr/bin/env bash
# Starts Brilelor on http://127.0.0.1:11000 with the stand-ins it needs (stubs/): the sign-in
# service (https), the DPS fiscal server, a Maria bridge and the UAPKI library; makes a test key.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
run="${BRILELOR_RUN_DIR:-$(mktemp -d)}"
app="$root/src/bin/Debug/net10.0"
mkdir -p "$run/data"
dotnet build "$root/src/Brilelor.csproj" -nologo -v quiet
for stub in accounts dps bridge keytool; do dotnet build "$root/stubs/$stub" -nologo -v quiet; done
[ -f "$root/stubs/uapki/bin/uapki/uapki.dll" ] || bash "$root/stubs/uapki/build.sh"
dotnet run --no-build --project "$root/stubs/keytool" -- --tax-id 1234567890 --name "Тестовий Тарас Петрович" --password secret --out "$run/test-key.p12"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet run --no-build --project "$root/stubs/accounts" -- --port 5443 --ca-out "$run/accounts-ca.pem" &
dotnet run --no-build --project "$root/stubs/dps" -- --urls http://127.0.0.1:5099 --seed "$root/stubs/dps/seed.example.json" --state "$run/dps-state.json" &
secret="$(od -An -N32 -tx1 /dev/urandom | tr -d " \n")"
dotnet run --no-build --project "$root/stubs/bridge" -- --product maria --port 11010 --marker-dir "$app/wwwroot/integrations" \
  --management-port 5090 --app-secret "$secret" &
until [ -s "$run/accounts-ca.pem" ]; do sleep 0.2; done
cat /etc/ssl/certs/ca-certificates.crt "$run/accounts-ca.pem" > "$run/ca-bundle.pem"
echo "Test key: $run/test-key.p12 (password: secret); data: $run/data"
cd "$app"
SSL_CERT_FILE="$run/ca-bundle.pem" BRILELOR_DATA_DIR="$run/data" BRILELOR_PORT=11000 BRILELOR_APP_SECRET="$secret" \
  PublicAuth__BaseUrl=https://127.0.0.1:5443 Tax__BaseUrl=http://127.0.0.1:5099/fs \
  Uapki__LibraryDirectory="$root/stubs/uapki/bin/uapki" dotnet Brilelor.dll
