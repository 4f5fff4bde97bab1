#!/usr/bin/env bash
# Starts Azurite (npm "azurite", from stubs/node_modules), the local stand-in for Azure Storage
# blobs, queues and tables, on loopback ports 10000-10002 (connection string
# "UseDevelopmentStorage=true"). It runs in the background; once the three ports answer, this
# script prints Azurite's PID on stdout. Stop it with: kill <PID>.
# Usage: stubs/azurite/start.sh [data folder]   (default: a new temporary folder)
set -e
here="$(cd "$(dirname "$0")" && pwd)"
bin="$here/../node_modules/.bin/azurite"
location="${1:-$(mktemp -d)}"
mkdir -p "$location"
"$bin" --silent --location "$location" --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 \
    >"$location/azurite.log" 2>&1 </dev/null &
pid=$!
for i in $(seq 1 120); do
    if ! kill -0 "$pid" 2>/dev/null; then
        echo "azurite exited; see $location/azurite.log" >&2
        exit 1
    fi
    up=0
    for port in 10000 10001 10002; do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && up=$((up + 1))
    done
    if [ "$up" -eq 3 ]; then
        echo "$pid"
        exit 0
    fi
    sleep 0.5
done
echo "azurite did not answer on ports 10000-10002 within 60 s" >&2
kill "$pid" 2>/dev/null || true
exit 1
