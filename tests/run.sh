#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, then runs the tests under Mono and Xvfb with a
# fresh home (registry, data folders and stand-in folder) for this host.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
export HOME=$(mktemp -d) MONO_IOMAP=all LD_LIBRARY_PATH=$PWD/src/bin/Debug/net48
unset STANDIN_DIR DISPLAY
xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll "$@"
