#!/usr/bin/env bash
# Builds and starts the licence server stand-in on 127.0.0.1, runs the given command with
# http_proxy pointing at it, then stops it. Usage: bash stubs/LicenseServer/run.sh COMMAND...
set -eu
here=$(cd "$(dirname "$0")" && pwd)
command -v mono >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel; }
dotnet build "$here/LicenseServer.csproj" -nologo -v q >/dev/null
port=${LICENSE_SERVER_PORT:-18080}
mono "$here/bin/Debug/net48/LicenseServer.exe" "$port" > "${TMPDIR:-/tmp}/license-server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
sleep 1
http_proxy=http://127.0.0.1:$port "$@"
