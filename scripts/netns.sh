#!/usr/bin/env bash
# Creates the network namespace NAME once (needs root): loopback plus a veth pair with 198.18.0.1/24,
# so programs started inside it detect and use an address that stays on this machine.
set -euo pipefail
ns=$1
[ -e "/var/run/netns/$ns" ] && exit 0
ip netns add "$ns"
ip -n "$ns" link set lo up
ip -n "$ns" link add veth0 type veth peer name veth1
ip -n "$ns" addr add 198.18.0.1/24 dev veth0
ip -n "$ns" link set veth0 up
ip -n "$ns" link set veth1 up
