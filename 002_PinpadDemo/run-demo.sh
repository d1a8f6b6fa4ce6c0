#!/usr/bin/env bash
# Starts the pinpad demo here against the pinpad stand-in: builds the stand-in, the demo and the pty
# shim, puts the stand-in (stubs/PinpadStub, which speaks the pinpad protocol on stdin/stdout)
# behind a pseudo-terminal with socat, and starts the demo under Mono, under Xvfb when there is no
# display. Type the port it names (PINPAD_PORT, /tmp/pinpad by default) in the demo's window.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PINPAD_PORT:-/tmp/pinpad}
dotnet build stubs/PinpadStub/PinpadStub.csproj -f net10.0 -nologo -v q
dotnet build 002_PinpadDemo/PinpadDemo.csproj -nologo -v q
gcc -shared -fPIC -o stubs/ptyshim/ptyshim.so stubs/ptyshim/ptyshim.c -ldl
socat PTY,link="$port",raw,echo=0 EXEC:"dotnet stubs/PinpadStub/bin/Debug/net10.0/PinpadStub.dll" &
socat=$!
trap 'kill $(pgrep -P $socat) $socat 2>/dev/null' EXIT
while [ ! -e "$port" ]; do sleep 0.1; done
echo "The pinpad stand-in is on $port: type $port as the port in the demo's window and press Connect."
echo "It records the pinpad's screen in ${PINPAD_STUB_OUT:-/tmp/pinpad-stub}."
demo=(env LD_PRELOAD="$PWD/stubs/ptyshim/ptyshim.so" mono 002_PinpadDemo/bin/Debug/net48/PinpadDemo.exe)
if [ -n "${DISPLAY:-}" ]; then "${demo[@]}"; else xvfb-run -a "${demo[@]}"; fi
