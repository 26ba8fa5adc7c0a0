#!/usr/bin/env bash
# Builds everything and runs the tests under Mono (see README.md).
set -euo pipefail
cd "$(dirname "$0")"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

# The rule engine's windows need an X display: without one, a virtual one on :99 for this run.
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1024x768x24 -nolisten tcp -noreset >/dev/null 2>&1 &
    xvfb_pid=$!
    trap 'kill "$xvfb_pid" 2>/dev/null || true' EXIT
    export DISPLAY=:99
fi

# The pty stand-in for the RS-232 cable is preloaded for the pty test alone.
gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
dotnet build Torvonix.sln
mono "$runner" tests/bin/Debug/net48/Torvonix.Tests.dll -notrait Link=pty
LD_PRELOAD="$PWD/stubs/ptymodem.so" mono "$runner" tests/bin/Debug/net48/Torvonix.Tests.dll -trait Link=pty
