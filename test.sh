#!/usr/bin/env bash
# Builds the library and runs all its tests: serial ports on pseudo-terminals need stubs/ptyserial.so
# preloaded, and RSSerial's waits and ShowConfig need an X display (Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
LD_PRELOAD="$PWD/stubs/ptyserial.so" xvfb-run -a dotnet test tests
