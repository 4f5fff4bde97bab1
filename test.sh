#!/usr/bin/env bash
# Installs what the tests need, builds everything, starts the stand-in servers on loopback,
# runs all the tests (results in TestResults/results.trx) and stops the servers by their PIDs.
set -u
cd "$(dirname "$0")"
(cd stubs && npm ci --no-audit --no-fund --loglevel=error) || exit 1
dotnet build DravaRex.sln || exit 1
data=$(mktemp -d)
pids=""
trap 'kill $pids 2>/dev/null; rm -rf "$data"' EXIT
azurite_pid=$(stubs/azurite/start.sh "$data/azurite") || exit 1
pids="$pids $azurite_pid"
cosmos=$(stubs/cosmos/start.sh "$data/cosmos" 8081) || exit 1
pids="$pids $(cat "$data/cosmos/cosmos.pid")"
eval "$(echo "$cosmos" | grep '^export')"
rm -rf TestResults
dotnet test DravaRex.sln --no-build --logger "trx;LogFileName=results.trx" --results-directory TestResults
