#!/bin/sh
# Makes the network namespace a run of the service or the plug-in example uses here (run as root):
# loopback, one adapter eth0 (10.99.0.2/24) whose gateway 10.99.0.1 is the other end of its veth
# pair, gw0, in a namespace NS-gw of its own (no forwarding there, so nothing leaves; the run's
# namespace holds only the one adapter whose live DNS, its resolv.conf, the netsh.exe stand-in
# serves), /etc/netns/NS/hosts sending the code's host names to the cloud stand-in on 127.0.0.1,
# /etc/netns/NS/resolv.conf naming the stand-in resolver on 127.0.0.53 as the system resolver, and a
# certificate for the stand-in trusted only in STATE_DIR/config (stubs/run.sh's XDG_CONFIG_HOME).
# Usage: stubs/netns.sh NS STATE_DIR        then: ip netns exec NS stubs/run.sh ...
set -e
S=$(cd "$(dirname "$0")" && pwd)
ns=$1; state=$2
[ -n "$ns" ] && [ -n "$state" ] || { echo "usage: $0 NS STATE_DIR" >&2; exit 2; }
hosts="api.pririren.com sync.hydra.pririren.com ipsync.test"
if ! ip netns list | grep -qE "^$ns( |$)"; then
    ip netns add "$ns"
    ip netns add "$ns-gw"
    ip -n "$ns" link set lo up
    ip -n "$ns" link add eth0 type veth peer name gw0 netns "$ns-gw"
    ip -n "$ns" addr add 10.99.0.2/24 dev eth0
    ip -n "$ns-gw" addr add 10.99.0.1/24 dev gw0
    ip -n "$ns-gw" link set gw0 up
    ip -n "$ns" link set eth0 up
    ip -n "$ns" route add default via 10.99.0.1 dev eth0
fi
mkdir -p "/etc/netns/$ns" "$state/config/.mono/new-certs/Trust"
printf '127.0.0.1 localhost %s\n::1 localhost ip6-localhost\n' "$hosts" > "/etc/netns/$ns/hosts"
echo "nameserver 127.0.0.53" > "/etc/netns/$ns/resolv.conf"
[ -f "$state/certs/server.pem" ] || sh "$S/Cloud/make-cert.sh" "$state/certs" $hosts >/dev/null
cp "$state"/certs/*.0 "$state/config/.mono/new-certs/Trust/"
