#!/usr/bin/env bash
# The test command: installs what the tests need, starts Redis and the MongoDB stand-in on
# 127.0.0.1 where nothing answers, runs the tests and stops what it started.
set -u
cd "$(dirname "$0")"

packages=()
dpkg -s libgdiplus >/dev/null 2>&1 || packages+=(libgdiplus)
command -v redis-server >/dev/null 2>&1 || packages+=(redis-server)
if [ ${#packages[@]} -gt 0 ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y "${packages[@]}" || exit 1
fi
[ -d stubs/mongo/node_modules ] || (cd stubs/mongo && npm ci) || exit 1

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 50); do answers "$1" && return 0; sleep 0.2; done; echo "nothing answers on port $1" >&2; return 1; }

started=()
cleanup() { for pid in "${started[@]}"; do kill "$pid" 2>/dev/null; done; }
trap cleanup EXIT

if ! answers 6379; then
  redis-server --bind 127.0.0.1 --port 6379 --save '' --appendonly no >/dev/null &
  started+=($!)
  wait_for 6379 || exit 1
fi
if ! answers 27017; then
  node stubs/mongo/server.mjs 27017 >/dev/null &
  started+=($!)
  wait_for 27017 || exit 1
fi

dotnet test tests --nologo
