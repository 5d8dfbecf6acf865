#!/usr/bin/env bash
# Installs what is missing, builds the library, the tests and the stand-ins, and runs the tests
# against the licence server stand-in. Usage: bash tests/run.sh
set -eu
cd "$(dirname "$0")/.."
command -v mono >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel; }
dotnet build tests/SupportLib.Tests.csproj -nologo
out=tests/bin/Debug/net48
gcc -shared -fPIC -o "$out/libkernel32.so" stubs/kernel32/kernel32.c
cp stubs/kernel32/SupportLib.dll.config "$out/"
LD_LIBRARY_PATH="$PWD/$out" bash stubs/LicenseServer/run.sh dotnet test tests/SupportLib.Tests.csproj --no-build -nologo
