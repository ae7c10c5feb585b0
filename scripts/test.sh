#!/usr/bin/env bash
# Builds the program and its tests and runs them under Mono, installing what a new machine lacks.
set -euo pipefail
cd "$(dirname "$0")/.."
command -v mono-service > /dev/null || { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete; }
bash scripts/db.sh
dotnet build tests/REST_API.Tests -c Release -v q -nologo
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/REST_API.Tests/bin/Release/net48/REST_API.Tests.dll -noshadow "$@"
