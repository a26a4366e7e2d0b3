#!/usr/bin/env bash
# Builds everything and runs every test, with the stand-ins started for the tests and stopped after.
set -e
cd "$(dirname "$0")"
[ -d FENMERIO.VelvoLix/src/wwwroot/lib ] || (cd FENMERIO.VelvoLix/src && npm ci --no-audit --no-fund)
dotnet build FENMERIO.sln
bash stubs/start.sh
trap 'bash stubs/start.sh stop' EXIT
dotnet test FENMERIO.sln --no-build
