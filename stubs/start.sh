#!/usr/bin/env bash
# Starts pridarix as a user would on this host: the DMS server stand-in in the background, the
# installer stand-in (setup registry values pointing at 127.0.0.1 and the stand-ins), then
# `fdserver.exe start` in the foreground. Build first (dotnet build pridarix.sln). Ctrl+C or
# `mono fdserver/bin/Debug/net48/fdserver.exe stop` ends it; the DMS stand-in stops with it.
# Env: DMS_PORT (8090), WS_PORT (2166, the port cs.php hands to the program).
set -euo pipefail
cd "$(dirname "$0")/.."
DMS_PORT=${DMS_PORT:-8090}
WS_PORT=${WS_PORT:-2166}
export PATH="$PWD/stubs/bin:$PATH" MONO_IOMAP=all
bin=bin/Debug/net48
python3 stubs/DmsServer/dms_server.py --port "$DMS_PORT" --ws-port "$WS_PORT" --wss-port 2167 \
    --data stubs/DmsServer/data &
dms=$!
trap 'kill $dms 2>/dev/null || true' EXIT
until (: </dev/tcp/127.0.0.1/"$DMS_PORT") 2>/dev/null; do sleep 0.1; kill -0 $dms; done
mono stubs/Installer/$bin/Installer.exe --server "http://127.0.0.1:$DMS_PORT/" \
    --twainscan "$PWD/stubs/TwainScan/$bin/TwainScan.exe" \
    --naps2 "$PWD/stubs/Naps2Console/$bin/NAPS2.Console.exe"
mono stubs/Naps2Console/$bin/NAPS2.Console.exe --install-profiles
run=(mono fdserver/bin/Debug/net48/fdserver.exe start)
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a "${run[@]}"); fi
"${run[@]}"
