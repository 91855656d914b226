#!/bin/bash
# Builds the solution and runs the xunit tests under Mono. Last line: "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build ERC.sln -nologo -v q && sh stubs/build.sh || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
# The tests run in a network namespace of their own (loopback only) whose /etc/hosts sends the
# API host names to the cloud stand-in the tests start on 127.0.0.1; its own process namespace ends
# whatever the tests leave running.
hosts=$(mktemp)
printf '127.0.0.1 localhost\n127.0.0.1 api.pririren.com sync.hydra.pririren.com\n' > "$hosts"
unshare --net --mount --pid --fork --mount-proc sh -c 'ip link set lo up && mount --bind "$0" /etc/hosts && "$@"' "$hosts" \
    xvfb-run -a stubs/run.sh mono "$runner" tests/ERC.Tests/bin/Debug/net48/ERC.Tests.dll -parallel none "$@" 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$out" | tail -1)
read -r total errors failed skipped <<<"$(echo "$summary" | grep -oE '[0-9]+' | tr '\n' ' ')"
echo "$((${total:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
exit $rc
