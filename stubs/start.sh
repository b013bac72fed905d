#!/usr/bin/env bash
# Builds the launcher and the stand-ins, serves stubs/game (or the folder, version and sequence given
# as arguments) from the stand-in release server, and starts the launcher; the server stops with it.
set -eu
cd "$(dirname "$0")/.."
dotnet build stubs/server -v q -nologo
out=$(mktemp)
mono stubs/server/bin/Debug/net48/ReleaseServer.exe "$@" >"$out" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null; rm -f "$out"' EXIT
until grep -q Serving "$out"; do kill -0 $server 2>/dev/null || { cat "$out"; exit 1; }; sleep 0.2; done
cat "$out"
MONO_IOMAP=all mono src/bin/Debug/net48/Revival.exe
