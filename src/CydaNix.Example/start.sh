#!/usr/bin/env bash
# Builds the example host, puts Server.zip beside it and runs it under Mono from its output folder
# (under Xvfb when there is no display).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/CydaNix.Example.csproj" -c Release >/dev/null
out="$here/bin/Release/net48"
bash "$here/server-zip.sh" "$out"
cd "$out"
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then exec mono CydaNix.Example.exe; else exec xvfb-run -a mono CydaNix.Example.exe; fi
