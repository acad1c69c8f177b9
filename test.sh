#!/usr/bin/env bash
# Builds every part and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
bash tests/services.sh
dotnet build ZingySrv.slnx
dotnet test ZingySrv.slnx --no-build
# CydaNix.Controls (net48) under Mono and Xvfb, from the test's output folder with Server.zip beside it.
out=tests/CydaNix.Tests/bin/Debug/net48
bash src/CydaNix.Example/server-zip.sh "$out"
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
(cd "$out" && MONO_IOMAP=all xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" CydaNix.Tests.dll)
