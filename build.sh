#!/usr/bin/env bash
# Builds SwitchDesk and the stand-ins in stubs/. "./build.sh test" then runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/out
gcc -shared -fPIC -O2 -Wall -o stubs/out/libuser32.so stubs/windows.c -lcrypto
cp stubs/out/libuser32.so stubs/out/libdxva2.so
cp stubs/out/libuser32.so stubs/out/libBCrypt.so
dotnet build stubs/Launcher -v q -nologo
if [ "${1:-}" = test ]; then
  export LD_LIBRARY_PATH="$PWD/stubs/out" HOME="$(mktemp -d)"
  LD_PRELOAD="$PWD/stubs/out/libuser32.so" xvfb-run -a dotnet test tests -v q -nologo
fi
