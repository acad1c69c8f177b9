#!/usr/bin/env bash
# Builds every part and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ZingySrv.slnx
dotnet test ZingySrv.slnx --no-build
