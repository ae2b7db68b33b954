#!/usr/bin/env bash
# Installs the MongoDB stand-in's npm packages, starts it on 127.0.0.1 at MONGO_STANDIN_PORT (27017 when
# unset), points CYVATRA_MONGO_CONNECTION at it unless already set, runs the given command, then stops it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export MONGO_STANDIN_PORT=${MONGO_STANDIN_PORT:-27017}
export CYVATRA_MONGO_CONNECTION=${CYVATRA_MONGO_CONNECTION:-mongodb://127.0.0.1:$MONGO_STANDIN_PORT}
npm ci --prefix "$here" --no-audit --no-fund --loglevel=error
node "$here/server.mjs" &
pid=$!
trap 'kill $pid 2>/dev/null || true' EXIT
for _ in $(seq 100); do
  (exec 3<>"/dev/tcp/127.0.0.1/$MONGO_STANDIN_PORT") 2>/dev/null && break
  sleep 0.1
done
"$@"
