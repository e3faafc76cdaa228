#!/usr/bin/env bash
# Builds PC Check and starts it under Mono with the stand-ins from stubs/: the WMI stand-in
# (stubs/System.Management, answering from stubs/wmi/sample-pc.json or $WMI_DATA), the update
# server (stubs/update-server, served on 127.0.0.1 while the program runs) and explorer.exe.
# Arguments are passed on: ./start.sh benchmark inventory --quiet
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$root/src/PcCheck.csproj" -c Release -nologo -v q >&2
dotnet build "$root/stubs/System.Management/System.Management.csproj" -c Release -nologo -v q -o "$root/stubs/System.Management/bin/out" >&2
port="${PCCHECK_UPDATE_PORT:-8765}"
python3 -m http.server --bind 127.0.0.1 "$port" --directory "$root/stubs/update-server" >/dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
export PCCHECK_UPDATE_URL="http://127.0.0.1:$port/pc-check/baselines.json"
export WMI_DATA="${WMI_DATA:-$root/stubs/wmi/sample-pc.json}"
export MONO_PATH="$root/stubs/System.Management/bin/out"
export PATH="$root/stubs:$PATH"
mono "$root/src/bin/Release/net48/PcCheck.exe" "$@"
