#!/bin/sh
# Stand-in helper for the cloud's TLS identity: makes a private CA and a server certificate for the
# host names the client calls (e.g. api.pririren.com sync.hydra.pririren.com ipsync.test), for
# stubs/Cloud/cloud.py --cert/--key. The run trusts DIR/ca.pem only in a store it sets up itself
# (for Mono: copy DIR/<subject hash>.0 to <store>/new-certs/Trust/).
# Usage: make-cert.sh DIR HOSTNAME... (an IP literal becomes an IP SAN)
set -e
[ $# -ge 2 ] || { echo "usage: $0 DIR HOSTNAME..." >&2; exit 2; }
dir=$1; shift
mkdir -p "$dir"
san=""
for h in "$@"; do
  case $h in *:*) t=IP ;; *[!0-9.]*) t=DNS ;; *) t=IP ;; esac
  san="${san:+$san,}$t:$h"
done
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Cloud stand-in test CA" \
  -keyout "$dir/ca.key" -out "$dir/ca.pem" \
  -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=$1" -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' "$san" > "$dir/server.ext"
openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.pem" -CAkey "$dir/ca.key" -CAcreateserial \
  -days 30 -extfile "$dir/server.ext" -out "$dir/server.pem" 2>/dev/null
cp "$dir/ca.pem" "$dir/$(openssl x509 -noout -subject_hash -in "$dir/ca.pem").0"
rm -f "$dir/server.csr" "$dir/server.ext" "$dir/ca.srl"
echo "$dir/ca.pem $dir/server.pem $dir/server.key ($san)"
