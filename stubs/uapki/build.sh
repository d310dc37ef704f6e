#!/usr/bin/env bash
# Stand-in for the UAPKI library: builds stubs/uapki with NativeAOT for this machine's RID and
# places the shared object as uapki.dll in the output directory (default stubs/uapki/bin/uapki),
# the directory that Uapki:LibraryDirectory points at. Needs clang and zlib1g-dev.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="${1:-$here/bin/uapki}"
case "$(uname -m)" in
  x86_64|amd64) rid=linux-x64 ;;
  aarch64|arm64) rid=linux-arm64 ;;
  *) echo "unsupported machine: $(uname -m)" >&2; exit 1 ;;
esac
dotnet publish "$here/UapkiStub.csproj" -c Release -r "$rid" -o "$here/bin/publish-$rid" -nologo -v quiet
mkdir -p "$out"
cp "$here/bin/publish-$rid/uapki.so" "$out/uapki.dll"
echo "$out/uapki.dll"
