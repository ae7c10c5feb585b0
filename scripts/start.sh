#!/usr/bin/env bash
# Starts the API in console mode (ENTER stops it), with PostgreSQL and the SQL Server stand-in behind it.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build src -c Release -v q -nologo
cd src/bin/Release/net48
exec mono REST_API.exe --console
