#!/usr/bin/env bash
# Starts the stand-ins (Azurite and the stand-in server) in the background, then serves the web app
# on http://127.0.0.1:5080 in the foreground. Stop the stand-ins with: bash stubs/start.sh stop
set -e
cd "$(dirname "$0")"
[ -d FENMERIO.VelvoLix/src/wwwroot/lib ] || (cd FENMERIO.VelvoLix/src && npm ci --no-audit --no-fund)
bash stubs/start.sh
exec dotnet run --project FENMERIO.VelvoLix/src/FENMERIO.VelvoLix.csproj --urls http://127.0.0.1:5080
