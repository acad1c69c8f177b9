#!/usr/bin/env bash
# Publishes ZingySrv and zips it as Server.zip into the folder given, where ucServers reads
# .\Server.zip; makes the HTTPS development certificate that a node's Kestrel needs.
set -euo pipefail
out=$(cd "$1" && pwd)
root=$(cd "$(dirname "$0")/../.." && pwd)
pub=$(mktemp -d)
dotnet publish "$root/src/ZingySrv/ZingySrv.csproj" -c Release -o "$pub" >/dev/null
rm -f "$out/Server.zip"
(cd "$pub" && /usr/bin/python3 -m zipfile -c "$out/Server.zip" *)
rm -rf "$pub"
dotnet dev-certs https >/dev/null 2>&1 || true
