#!/bin/sh
# Starts the Cosmos DB stand-in (server.js over @vercel/cosmosdb-server) in the background.
# Usage: stubs/cosmos/start.sh <folder> [port]   (port defaults to $COSMOS_PORT or 8081)
# Makes <folder>/cosmos-cert.pem and cosmos-key.pem with openssl if missing (CN=localhost),
# writes <folder>/ca-bundle.pem (system bundle + that cert), <folder>/cosmos.pid, and prints the
# variables the test process needs: SSL_CERT_FILE and COSMOS_ENDPOINT.
set -e
dir=$(mkdir -p "$1" && cd "$1" && pwd)
port=${2:-${COSMOS_PORT:-8081}}
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -f "$dir/cosmos-cert.pem" ] || [ ! -f "$dir/cosmos-key.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost" \
        -keyout "$dir/cosmos-key.pem" -out "$dir/cosmos-cert.pem" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth" 2>/dev/null
fi
system=/etc/ssl/certs/ca-certificates.crt
[ -f "$system" ] || system=/etc/pki/tls/certs/ca-bundle.crt
cat "$system" "$dir/cosmos-cert.pem" > "$dir/ca-bundle.pem"
nohup node "$here/server.js" "$dir/cosmos-cert.pem" "$dir/cosmos-key.pem" "$port" \
    > "$dir/cosmos.log" 2>&1 &
echo $! > "$dir/cosmos.pid"
i=0
until node -e "require('https').get({ host: 'localhost', port: $port, ca: require('fs').readFileSync('$dir/cosmos-cert.pem') }, () => process.exit(0)).on('error', () => process.exit(1))"; do
    i=$((i + 1))
    if [ $i -gt 100 ] || ! kill -0 "$(cat "$dir/cosmos.pid")" 2>/dev/null; then
        echo "cosmos stand-in did not start:" >&2; cat "$dir/cosmos.log" >&2; exit 1
    fi
    sleep 0.1
done
echo "COSMOS_PID=$(cat "$dir/cosmos.pid")"
echo "export SSL_CERT_FILE=$dir/ca-bundle.pem"
echo "export COSMOS_ENDPOINT=https://localhost:$port"
