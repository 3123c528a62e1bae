#!/usr/bin/env bash
# Starts the backend stand-in (stubs/Backend), then a host stand-in with the plug-in, with
# SSL_CERT_FILE set to the backend's certificate; the backend stops when the host ends.
# Usage: bash stubs/start.sh plugify|css [server.json]
set -euo pipefail
cd "$(dirname "$0")/.."
case "${1:-}" in
  plugify) project=stubs/PlugifyHost ;;
  css) project=stubs/CounterStrikeSharpHost ;;
  *) echo "usage: bash stubs/start.sh plugify|css [server.json]" >&2; exit 2 ;;
esac
server=$(realpath "${2:-stubs/server.json}")
run="$PWD/.run"
mkdir -p "$run"
rm -f "$run/backend-cert.pem"
dotnet build FenteNia.sln -v quiet -nologo
dotnet run --no-build --project stubs/Backend -- "$run/backend-cert.pem" &
backend=$!
trap 'kill $backend 2>/dev/null || true' EXIT
for _ in $(seq 120); do [ -f "$run/backend-cert.pem" ] && break; sleep 0.5; done
SSL_CERT_FILE="$run/backend-cert.pem" dotnet run --no-build --project "$project" -- "$server" "$run/$1"
