#!/usr/bin/env bash
# Builds every part and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
bash tests/services.sh
dotnet build ZingySrv.slnx
dotnet test ZingySrv.slnx --no-build
