#!/usr/bin/env bash
# Readies what the program needs on this machine: Mono, PostgreSQL with db/schema.sql in database
# diamante, and the SQL Server stand-in (stubs/SqlServer) on 127.0.0.1:1433 in front of it.
set -euo pipefail
cd "$(dirname "$0")/.."
command -v mono-service > /dev/null || { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete; }
pg_lsclusters -h | grep -q . || pg_createcluster 15 main
pg_ctlcluster 15 main start 2>/dev/null || true
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
if ! su postgres -c "psql -lqtA" | cut -d'|' -f1 | grep -qx diamante; then
  su postgres -c "createdb diamante"
  su postgres -c "psql -q -v ON_ERROR_STOP=1 -d diamante" < db/schema.sql
fi
dotnet build stubs/SqlServer -c Release -v q -nologo
if ! pgrep -f SqlServer.dll > /dev/null; then
  nohup dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll > /tmp/sqlserver-stand-in.log 2>&1 &
fi
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/1433) 2> /dev/null && exit 0; sleep 0.2; done
echo "SQL Server stand-in did not start" >&2; exit 1
