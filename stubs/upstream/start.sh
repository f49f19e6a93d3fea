#!/usr/bin/env bash
# Starts the stand-in upstream resolver (see unbound.conf for what it stands in for and its
# ports): makes a self-signed certificate for localhost, adds it to the system trust store so
# .NET trusts the DoT/DoH endpoints, and starts Debian's unbound in the background.
# Needs root (update-ca-certificates) and the packages unbound, bind9-dnsutils, openssl.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="${GARLEDEX_STUB_STATE:-/tmp/garledex-upstream}"
mkdir -p "$state"

if [ ! -s "$state/localhost.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$state/localhost.key" -out "$state/localhost.crt" 2>/dev/null
fi
cp "$state/localhost.crt" /usr/local/share/ca-certificates/garledex-stub-localhost.crt
update-ca-certificates >/dev/null 2>&1

for name in unbound unbound-routed; do
    if [ -s "$state/$name.pid" ] && kill -0 "$(cat "$state/$name.pid")" 2>/dev/null; then
        kill "$(cat "$state/$name.pid")"
        sleep 1
    fi
    sed "s|@STATE@|$state|g" "$here/$name.conf" > "$state/$name.conf"
    unbound-checkconf "$state/$name.conf" >/dev/null
    setsid unbound -c "$state/$name.conf" </dev/null >/dev/null 2>&1 &
done

for _ in $(seq 1 50); do
    if dig +short +time=1 +tries=1 -p 5390 @127.0.0.1 udp.garledex.test A 2>/dev/null | grep -q 10.53.0.1 &&
       dig +short +time=1 +tries=1 -p 5390 @127.0.0.2 routed.garledex.test A 2>/dev/null | grep -q 10.53.1.7; then
        echo "stub upstream running (state in $state)"
        exit 0
    fi
    sleep 0.2
done
echo "stub upstream did not answer; see $state/unbound.log" >&2
exit 1
