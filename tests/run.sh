#!/usr/bin/env bash
# Installs what is missing, builds everything and runs the tests: those that start the LAN service
# run as peer A in the network namespaces of tests/netns.sh, removed afterwards.
set -e
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v ip >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel iproute2
fi
dotnet build tests
trap 'bash tests/netns.sh down' EXIT
bash tests/netns.sh up
ip netns exec A dotnet test tests --no-build
