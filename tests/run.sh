#!/bin/bash
# Builds the solution and runs the xunit tests under Mono. Last line: "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build ERC.sln -nologo -v q && sh stubs/build.sh || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
xvfb-run -a stubs/run.sh mono "$runner" tests/ERC.Tests/bin/Debug/net48/ERC.Tests.dll -parallel none "$@" 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$out" | tail -1)
read -r total errors failed skipped <<<"$(echo "$summary" | grep -oE '[0-9]+' | tr '\n' ' ')"
echo "$((${total:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
exit $rc
