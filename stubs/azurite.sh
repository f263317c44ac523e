#!/usr/bin/env bash
# Stand-in for Azure Blob Storage: runs the command it is given against the Azurite emulator's blob
# service on 127.0.0.1:10000, with AZURE_STORAGE_CONNECTION_STRING pointing at Azurite's development
# account, then stops Azurite. Usage: bash stubs/azurite.sh COMMAND [ARG...]; exits with the
# command's status. Azurite's output goes to $TMPDIR/azurite.log (default /tmp).
set -u
here=$(cd "$(dirname "$0")" && pwd)
[ -d "$here/node_modules/azurite" ] || npm ci --prefix "$here" --no-audit --no-fund >&2 || exit 1
log=${TMPDIR:-/tmp}/azurite.log
"$here/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence \
  --disableTelemetry > "$log" 2>&1 &
pid=$!
trap 'kill $pid 2>/dev/null; wait $pid 2>/dev/null' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; do
  kill -0 $pid 2>/dev/null || { echo "Azurite did not start; see $log" >&2; exit 1; }
  sleep 0.2
done
AZURE_STORAGE_CONNECTION_STRING=UseDevelopmentStorage=true "$@"
