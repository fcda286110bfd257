#!/usr/bin/env bash
# The test hosts of ../shared/JOBS.md, each in a network namespace of its own:
# S (server and router), A and B on one LAN (10.98.1.0/24), C across the router (10.98.2.0/24).
# usage: bash tests/netns.sh up|down
down() {
    for n in A B C S; do
        ip netns pids $n 2>/dev/null | xargs -r kill -9
        ip netns del $n 2>/dev/null
    done
    return 0
}
down
[ "$1" = up ] || exit 0
set -e
for n in S A B C; do ip netns add $n; ip -n $n link set lo up; done
ip -n S link add br0 type bridge
ip -n S addr add 10.98.1.1/24 dev br0
ip -n S link set br0 up
for h in A:2 B:3 C:2; do
    n=${h%:*}
    ip link add v$n netns $n type veth peer name s$n netns S
    ip -n $n link set v$n up
    if [ $n = C ]; then
        ip -n S addr add 10.98.2.1/24 dev sC
        ip -n S link set sC up
        ip -n C addr add 10.98.2.2/24 dev vC
        ip -n C route add default via 10.98.2.1
    else
        ip -n S link set s$n master br0 up
        ip -n $n addr add 10.98.1.${h#*:}/24 dev v$n
        ip -n $n route add default via 10.98.1.1
    fi
done
ip netns exec S sysctl -qw net.ipv4.ip_forward=1
