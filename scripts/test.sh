#!/usr/bin/env bash
# Builds the program and its tests and runs them under Mono, installing what a new machine lacks.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build tests/REST_API.Tests -c Release -v q -nologo
out=$(mktemp)
set +e
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/REST_API.Tests/bin/Release/net48/REST_API.Tests.dll -noshadow "$@" 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
awk '/Total: /{ gsub(/,/, ""); for (i = 1; i < NF; i++) v[$i] = $(i + 1)
     print v["Total:"] - v["Failed:"] - v["Errors:"] - v["Skipped:"] " passed, " v["Failed:"] + v["Errors:"] " failed, " v["Skipped:"] " skipped" }' "$out"
exit $rc
