#!/usr/bin/env bash
# Stand-in run: starts the vendor stand-in (stubs/VendorServer) and then the app pointed at it
# through HTTPS_PROXY and SSL_CERT_FILE; the stand-in is stopped when the app exits.
# Usage: stubs/VendorServer/run-app.sh [port]   (xvfb-run -a ... on a machine with no display)
set -euo pipefail
cd "$(dirname "$0")/../.."
port="${1:-8443}"
ca="$(mktemp -d)/vendor-ca.pem"
dotnet build stubs/VendorServer -v q -nologo >/dev/null
dotnet build MagicLumix.App -v q -nologo >/dev/null
dotnet stubs/VendorServer/bin/Debug/net10.0/VendorServer.dll --port "$port" --ca "$ca" &
server=$!
trap 'kill "$server" 2>/dev/null || true; rm -rf "$(dirname "$ca")"' EXIT
for _ in $(seq 50); do [ -s "$ca" ] && break; sleep 0.1; done
HTTPS_PROXY="http://127.0.0.1:$port" SSL_CERT_FILE="$ca" dotnet run --no-build --project MagicLumix.App
