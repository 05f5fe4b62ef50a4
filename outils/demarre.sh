#!/usr/bin/env bash
# Démarre le programme de bureau : Firebird privé, construction, puis le programme sous Mono.
set -e
cd "$(dirname "$0")/.."
bash outils/firebird.sh
dotnet build src/ZalriTix.csproj -c Release -nologo -v q
export MONO_IOMAP=all
exec mono src/bin/Release/net48/ZalriTix.exe "$@"
