#!/usr/bin/env bash
# Installs what is missing, builds everything and runs the tests.
set -e
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v ip >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel iproute2
fi
dotnet build tests
dotnet test tests --no-build
