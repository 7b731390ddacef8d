#!/usr/bin/env bash
# Starts the game: ./run.sh [DATA_FOLDER] [COMMAND_FILE] (commands from standard input when no file is given).
# The game's server stand-in (stubs/Backend) is started first on BACKEND_URLS (default http://127.0.0.1:5080), its log in
# DATA_FOLDER/backend.log, and stopped when the game ends. With GAME_SERVER_URL already set, the game uses that server
# and none is started (e.g. one stand-in kept running for two players).
set -e
cd "$(dirname "$0")"
data="${1:-data}"
mkdir -p "$data"
dotnet build host/Host.csproj -v q -nologo > /dev/null
if [ -z "${GAME_SERVER_URL:-}" ]; then
	dotnet build stubs/Backend/Backend.csproj -v q -nologo > /dev/null
	url="${BACKEND_URLS:-http://127.0.0.1:5080}"
	dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll --urls "$url" 2> "$data/backend.log" &
	backend=$!
	trap 'kill $backend 2> /dev/null' EXIT
	address="${url#http://}"
	for i in $(seq 1 100); do
		(exec 3<> "/dev/tcp/${address%%:*}/${address##*:}") 2> /dev/null && break
		sleep 0.1
	done
	export GAME_SERVER_URL="$url"
fi
dotnet host/bin/Debug/net10.0/Host.dll "$data" ${2:+"$2"}
