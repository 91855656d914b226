#!/bin/bash
# Builds the solution and runs the xunit tests under Mono. Last line: "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build ERC.sln -nologo -v q && sh stubs/build.sh || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
# The tests run in a network namespace of their own whose /etc/hosts sends the API host names to
# the cloud stand-in the tests start on 127.0.0.1, and whose /etc/resolv.conf names 127.0.0.53 (the
# resolver stand-in of the tests that start one). Beside loopback it has one adapter, eth0
# (10.99.0.2/24), whose gateway is the other end of its veth pair, also inside: nothing leaves.
hosts=$(mktemp); resolv=$(mktemp)
printf '127.0.0.1 localhost\n127.0.0.1 api.pririren.com sync.hydra.pririren.com\n' > "$hosts"
echo 'nameserver 127.0.0.53' > "$resolv"
unshare --net --mount sh -c 'ip link set lo up && ip link add eth0 type veth peer name gw0 &&
    ip addr add 10.99.0.2/24 dev eth0 && ip addr add 10.99.0.1/24 dev gw0 && ip link set gw0 up &&
    ip link set eth0 up && ip route add default via 10.99.0.1 dev eth0 &&
    mount --bind "$0" /etc/hosts && mount --bind "$1" /etc/resolv.conf && shift && exec "$@"' "$hosts" "$resolv" \
    xvfb-run -a stubs/run.sh mono "$runner" tests/ERC.Tests/bin/Debug/net48/ERC.Tests.dll -parallel none "$@" 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$out" | tail -1)
read -r total errors failed skipped <<<"$(echo "$summary" | grep -oE '[0-9]+' | tr '\n' ' ')"
echo "$((${total:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
exit $rc
