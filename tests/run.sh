#!/bin/bash
# Builds the solution and runs the xunit tests under Mono. Last line: "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build ERC.sln -nologo -v q && sh stubs/build.sh || exit 1
# Unloading the test domain aborts its threads; Mono's timer thread, caught sorting its list, then
# dies of an unhandled exception and the runner hangs. A copy of the runner whose config sets the
# legacy policy, under which such a thread just ends, runs the tests.
runner=$(mktemp -d)/xunit.console.exe
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/* "$(dirname "$runner")"/
sed -i 's|<runtime>|&<legacyUnhandledExceptionPolicy enabled="1" />|' "$runner.config"
out=$(mktemp)
# The tests run in a network namespace of their own whose /etc/hosts sends the API host names to
# the cloud stand-in the tests start on 127.0.0.1, and whose /etc/resolv.conf names 127.0.0.53 (the
# resolver stand-in of the tests that start one). Beside loopback it has one adapter, eth0
# (10.99.0.2/24), whose gateway is the other end of its veth pair, gw0, in a namespace of its own
# without forwarding: nothing leaves.
# Its own process namespace ends whatever the tests leave running.
hosts=$(mktemp); resolv=$(mktemp)
printf '127.0.0.1 localhost %s\n127.0.0.1 api.pririren.com sync.hydra.pririren.com\n' "$(hostname)" > "$hosts"
echo 'nameserver 127.0.0.53' > "$resolv"
# The plug-in lives in its VPN client's process: its test runs in a runner process of its own.
rc=0
for filter in "-noclass ERC.Tests.PluginTests" "-class ERC.Tests.PluginTests"; do
    gw=erc-tests-gw-$$
    ip netns add $gw || exit 1
    unshare --net --mount --pid --fork --mount-proc sh -c 'ip link set lo up && ip link add eth0 type veth peer name gw0 netns $2 &&
        ip addr add 10.99.0.2/24 dev eth0 && ip -n $2 addr add 10.99.0.1/24 dev gw0 && ip -n $2 link set gw0 up &&
        ip link set eth0 up && ip route add default via 10.99.0.1 dev eth0 &&
        mount --bind "$0" /etc/hosts && mount --bind "$1" /etc/resolv.conf && shift 2 && "$@"' "$hosts" "$resolv" $gw \
        xvfb-run -a stubs/run.sh mono "$runner" tests/ERC.Tests/bin/Debug/net48/ERC.Tests.dll -parallel none $filter "$@" 2>&1 | tee -a "$out"
    [ "${PIPESTATUS[0]}" -eq 0 ] || rc=1
    ip netns del $gw
done
read -r total errors failed skipped <<<"$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$out" |
    awk -F'[^0-9]+' '{t+=$2; e+=$3; f+=$4; s+=$5} END {print t+0, e+0, f+0, s+0}')"
echo "$((${total:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
exit $rc
