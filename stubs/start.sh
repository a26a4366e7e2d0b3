#!/usr/bin/env bash
# Starts the stand-ins in the background: Azurite (the storage account: blob 127.0.0.1:10000, table
# 127.0.0.1:10002, data in stubs/.azurite) and the stand-in server (platform API, gatekeeper API and
# sign-in: http://127.0.0.1:5100). Installs Azurite from npm when it is missing. Re-running it leaves
# running services alone. `stubs/start.sh stop` stops what it started. Logs and pid files: stubs/.azurite.
set -euo pipefail
STUBS="$(cd "$(dirname "$0")" && pwd)"
RUN="$STUBS/.azurite"
SERVER_URL="http://127.0.0.1:5100"
mkdir -p "$RUN"

alive() { [ -f "$RUN/$1.pid" ] && kill -0 "$(cat "$RUN/$1.pid")" 2>/dev/null; }
answers() { [ "$(curl -s -o /dev/null -w '%{http_code}' --max-time 2 "$1" || true)" != "000" ]; }

stop() {
    for name in server table blob; do
        if alive "$name"; then
            pid="$(cat "$RUN/$name.pid")"
            kill "$pid"
            for _ in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
        fi
        rm -f "$RUN/$name.pid"
    done
}

# name url seconds: waits until url answers; fails when the process ends or time runs out.
wait_for() {
    for _ in $(seq 1 "$3"); do
        answers "$2" && return 0
        if ! alive "$1"; then echo "$1 stopped; the end of $RUN/$1.log:"; tail -n 30 "$RUN/$1.log"; exit 1; fi
        sleep 1
    done
    echo "$1 did not answer at $2 within $3 s; see $RUN/$1.log"
    exit 1
}

# service port: starts azurite-blob or azurite-table unless the port already answers.
start_azurite() {
    answers "http://127.0.0.1:$2/devstoreaccount1" && return 0
    nohup "$STUBS/node_modules/.bin/azurite-$1" --"$1"Host 127.0.0.1 --"$1"Port "$2" --location "$RUN" \
        --loose --skipApiVersionCheck --disableTelemetry > "$RUN/$1.log" 2>&1 < /dev/null &
    echo $! > "$RUN/$1.pid"
    wait_for "$1" "http://127.0.0.1:$2/devstoreaccount1" 60
}

if [ "${1:-}" = "stop" ]; then
    stop
    echo "Stand-ins stopped."
    exit 0
fi

[ -x "$STUBS/node_modules/.bin/azurite-blob" ] || (cd "$STUBS" && npm ci --no-audit --no-fund)
start_azurite blob 10000
start_azurite table 10002

if ! answers "$SERVER_URL/.well-known/openid-configuration"; then
    if ! dotnet build "$STUBS/StandIn/StandIn.csproj" -c Debug -v q --nologo > "$RUN/build.log" 2>&1; then
        tail -n 30 "$RUN/build.log"
        exit 1
    fi
    # The server reads appsettings.json and the seed data relative to its own folder.
    (
        cd "$STUBS/StandIn"
        nohup dotnet bin/Debug/net10.0/StandIn.dll > "$RUN/server.log" 2>&1 < /dev/null &
        echo $! > "$RUN/server.pid"
    )
    wait_for server "$SERVER_URL/.well-known/openid-configuration" 300
fi

echo "Blob storage:     http://127.0.0.1:10000/devstoreaccount1"
echo "Table storage:    http://127.0.0.1:10002/devstoreaccount1"
echo "Stand-in server:  $SERVER_URL (platform and gatekeeper API under /api, sign-in at /connect/authorize)"
echo "Stop with:        $STUBS/start.sh stop"
