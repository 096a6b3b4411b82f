#!/usr/bin/env bash
# Starts the program against the stand-ins, in the work folder run/: a Dyra on COM3 and a Dyn3 on
# COM4 (stubs/ecu.py, each writing the image it is flashed with to dyra.bin or dyn3.bin), a pty's
# modem lines (stubs/modemlines.c) and the port registry (stubs/registry); then ends the units.
# Example: bash stubs/start.sh version 3 Dyra
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
[ -f "$root/stubs/modemlines.so" ] || gcc -shared -fPIC -o "$root/stubs/modemlines.so" "$root/stubs/modemlines.c" -ldl
mkdir -p "$root/run"
cd "$root/run"
rm -f COM3 COM4
python3 "$root/stubs/ecu.py" COM3 Dyra --number 21 --month 5 --year 24 --flash dyra.bin &
dyra=$!
python3 "$root/stubs/ecu.py" COM4 Dyn3 --number 06 --month 3 --year 23 --letter B --flash dyn3.bin &
dyn3=$!
trap 'kill $dyra $dyn3' EXIT
while [ ! -e COM3 ] || [ ! -e COM4 ]; do sleep 0.1; done
LD_PRELOAD="$root/stubs/modemlines.so" MONO_REGISTRY_PATH="$root/stubs/registry" mono "$root/src/Dyno/bin/Debug/net48/Dyno.exe" "$@"
