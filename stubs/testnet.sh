#!/usr/bin/env bash
# Sets up (up) or takes down (down) the test network for SearchPrinters, as root: the scanner's
# network namespace calrofen-scan (198.51.100.2/25, default route via .1) joined by a veth pair to
# the hosts' namespace calrofen-hosts (.1 and the hosts .10, .11, .12). Two stand-in printers
# (out/snmpagent) at .10 and .11 share the name deli-p200.office; .12 answers as laser-x.office.
# The scanner's /25 ends at .127, inside the swept /24: no ping to that broadcast gets a reply.
# Anything that scans runs only inside the scanner's namespace: ip netns exec calrofen-scan ...
set -e
out=$(cd "$(dirname "$0")/../out" && pwd)
net=198.51.100

down()
{
    ip netns pids calrofen-hosts 2>/dev/null | xargs -r kill
    ip netns del calrofen-scan 2>/dev/null || true
    ip netns del calrofen-hosts 2>/dev/null || true
    rm -rf /etc/netns/calrofen-scan
}

if [ "$1" = down ]; then
    down
    exit 0
fi
[ "$1" = up ] || { echo "usage: $0 up|down" >&2; exit 2; }
down
ip netns add calrofen-scan
ip netns add calrofen-hosts
ip link add calrofen0 netns calrofen-scan type veth peer name calrofen1 netns calrofen-hosts
ip -n calrofen-scan link set lo up
ip -n calrofen-scan addr add $net.2/25 dev calrofen0
ip -n calrofen-scan link set calrofen0 up
ip -n calrofen-scan route add default via $net.1
ip -n calrofen-hosts link set lo up
for host in 1 10 11 12; do
    ip -n calrofen-hosts addr add $net.$host/24 dev calrofen1
done
ip -n calrofen-hosts link set calrofen1 up

# Mono's Ping looks each address up in reverse first: the test hosts are named here, and every
# other lookup fails at once instead of waiting for a name server.
mkdir -p /etc/netns/calrofen-scan
printf '127.0.0.1 localhost\n%s.1 gateway.test\n%s.2 scanner.test\n%s.10 printer10.test\n%s.11 printer11.test\n%s.12 printer12.test\n%s.127 broadcast.test\n' \
    $net $net $net $net $net $net > /etc/netns/calrofen-scan/hosts
echo 'nameserver 127.0.0.1' > /etc/netns/calrofen-scan/resolv.conf

ip netns exec calrofen-hosts "$out/snmpagent" $net.10 deli-p200.office &
ip netns exec calrofen-hosts "$out/snmpagent" $net.11 deli-p200.office &
ip netns exec calrofen-hosts "$out/snmpagent" $net.12 laser-x.office &
