#!/usr/bin/env bash
# Starts the game: ./run.sh [DATA_FOLDER] [COMMAND_FILE] (commands from standard input when no file is given).
set -e
cd "$(dirname "$0")"
dotnet build host/Host.csproj -v q -nologo > /dev/null
exec dotnet host/bin/Debug/net10.0/Host.dll "${1:-data}" ${2:+"$2"}
