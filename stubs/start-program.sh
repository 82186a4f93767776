#!/usr/bin/env bash
# Starts the program on this machine under Mono, on the current display: the SQL Server stand-in, then
# the program built with the stand-ins for Windows' PDF and OCR engines (stubs/WinRT) beside it.
# Arguments are passed on to the program.
set -euo pipefail
cd "$(dirname "$0")/.."
out=bin/Debug/net48
dotnet build -nologo -v q OBLEBEX.csproj
for p in stubs/WinRT/*/*.csproj; do dotnet build -nologo -v q "$p" -o "$out"; done
bash stubs/start-database.sh
cd "$out"
LANG=en_US.UTF-8 MONO_IOMAP=all exec mono OBLEBEX.exe "$@"
