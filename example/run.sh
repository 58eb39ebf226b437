#!/usr/bin/env bash
# Builds the example, starts the AGPSII and PELVELIX units from stubs/Devices on socat links and
# runs the example under xvfb-run with Resources/ and sox/ in its working folder (the window
# closes after SECONDS, default 5); stops all it started when the example ends.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"
gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
dotnet build -v q -nologo example/Example.csproj
dotnet build -v q -nologo stubs/Devices/Devices.csproj
work=$(mktemp -d)
cp -r stubs/Resources stubs/sox "$work"
cd "$work"
export LD_PRELOAD=$top/stubs/ptymodem.so FTD2XX_DEVICES=Advisor=/dev/ttyUSB42
pids=""
trap 'kill $pids 2>/dev/null; wait; rm -rf "$work" /dev/ttyUSB42' EXIT
socat pty,raw,echo=0,link=COM5 pty,raw,echo=0,link=COM5.dev & pids="$pids $!"
socat pty,raw,echo=0,link=/dev/ttyUSB42 pty,raw,echo=0,link=PELVELIX.dev & pids="$pids $!"
sleep 1
devices=$top/stubs/Devices/bin/Debug/net48/Devices.exe
mono "$devices" agpsii COM5.dev & pids="$pids $!"
mono "$devices" pelvelix PELVELIX.dev & pids="$pids $!"
sleep 2
xvfb-run -a mono "$top/example/bin/Debug/net48/Example.exe" COM5 "${1:-5}"
