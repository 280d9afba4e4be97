#!/usr/bin/env bash
# CloudPanel on 127.0.0.1: ./run.sh start | stop | test
# test: start on a new, empty database, run the tests, stop
# start: PostgreSQL, the stand-in servers of stubs/, fastcgi-mono-server4 and nginx (http://127.0.0.1:8090/)
set -e
cd "$(dirname "$0")"
ROOT=$(pwd)
RUN=$ROOT/run

start_db() {
    if ! pg_isready -q -h 127.0.0.1; then
        # a lock file left by a server that no longer runs would stop the start
        rm -f /var/run/postgresql/.s.PGSQL.5432.lock
        pg_ctlcluster 15 main start
    fi
    su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='cloudpanel'\"" | grep -q 1 ||
        su postgres -c "psql -c \"CREATE ROLE cloudpanel LOGIN PASSWORD 'cloudpanel'\""
    [ -z "$FRESH" ] || su postgres -c "dropdb --if-exists cloudpanel"
    su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='cloudpanel'\"" | grep -q 1 ||
        su postgres -c "createdb -O cloudpanel cloudpanel"
}

start() {
    stop
    mkdir -p "$RUN" web/App_Data
    start_db
    dotnet build src/CloudPanel.csproj -nologo -v q
    python3 stubs/LicenceServer/licence_server.py 9081 > "$RUN/licence.log" 2>&1 & echo $! > "$RUN/licence.pid"
    python3 stubs/PwnedPasswords/pwned_server.py 9381 > "$RUN/pwned.log" 2>&1 & echo $! > "$RUN/pwned.pid"
    python3 stubs/ConnectWise/connectwise_server.py 9681 cloudpanel cloudpanel-public cloudpanel-private > "$RUN/connectwise.log" 2>&1 & echo $! > "$RUN/connectwise.pid"
    python3 stubs/Exchange/exchange_server.py 9781 > "$RUN/exchange.log" 2>&1 & echo $! > "$RUN/exchange.pid"
    fastcgi-mono-server4 /applications=/:"$ROOT/web" /socket=tcp:127.0.0.1:9090 /logfile="$RUN/fastcgi.log" > "$RUN/fastcgi.out" 2>&1 &
    echo $! > "$RUN/fastcgi.pid"
    sed -e "s|@ROOT@|$ROOT/web|; s|@RUN@|$RUN|g" nginx.conf > "$RUN/nginx.conf"
    nginx -c "$RUN/nginx.conf"
    for i in $(seq 120); do
        case $(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:8090/admin/settings") in 000|502) ;; *) echo "CloudPanel is up on http://127.0.0.1:8090/"; return 0 ;; esac
        sleep 1
    done
    echo "CloudPanel did not start" >&2; return 1
}

stop() {
    [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null || true
    for p in "$RUN"/*.pid; do [ -f "$p" ] && { kill "$(cat "$p")" 2>/dev/null || true; }; rm -f "$p"; done
    return 0
}

case "${1:-start}" in
    start) start ;;
    stop) stop ;;
    test) FRESH=1 start; trap stop EXIT; dotnet test tests/CloudPanel.Tests/CloudPanel.Tests.csproj -nologo ;;
esac
