#!/usr/bin/env bash
# Setup, build, tests and start of the Repositorio services.
#   bash run.sh test [xunit options]   install what is missing, start PostgreSQL and the local servers, build, run the tests
#                            (e.g. -class Repositorio.Services.Tests.DadosTests to run one class)
#   bash run.sh start NAME   the same setup, then run service NAME in the foreground (Ctrl+C stops it)
# Everything this script starts is stopped by it, by process id, when it ends.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
MODE=${1:-}
NAME=${2:-}
PGPORT=${PGPORT:-55432}
STUBPORT=${STUBPORT:-55480}
FTPPORT=${FTPPORT:-55421}
CONF=Release
WORK=$(mktemp -d /tmp/repositorio.XXXXXX)
chmod 755 "$WORK"
PIDS=()
PGPID=

log() { echo "== $*" >&2; }

cleanup() {
    local pid
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null || true; done
    for pid in "${PIDS[@]}"; do wait "$pid" 2>/dev/null || true; done
    if [ -n "$PGPID" ]; then
        kill -INT "$PGPID" 2>/dev/null || true
        while kill -0 "$PGPID" 2>/dev/null; do sleep 0.2; done
    fi
    rm -rf "$WORK"
}
trap cleanup EXIT

pg_bin() {
    if command -v initdb >/dev/null 2>&1; then dirname "$(command -v initdb)"
    elif [ -x /usr/lib/postgresql/15/bin/initdb ]; then echo /usr/lib/postgresql/15/bin
    fi
}

install_missing() {
    local need=()
    command -v mono >/dev/null 2>&1 || need+=(mono-complete)
    command -v curl >/dev/null 2>&1 || need+=(curl)
    [ -n "$(pg_bin)" ] || need+=(postgresql-15)
    /usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null || need+=(python3-pyftpdlib)
    if [ ${#need[@]} -gt 0 ]; then
        log "installing ${need[*]}"
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null
    fi
}

as_postgres() {
    if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}

start_postgres() {
    local bin data=$WORK/pg/data
    bin=$(pg_bin)
    mkdir -p "$WORK/pg"
    [ "$(id -u)" = 0 ] && chown postgres "$WORK/pg"
    as_postgres "$bin/initdb" -D "$data" -A trust -U postgres -E UTF8 --locale=C.UTF-8 --no-sync >/dev/null
    as_postgres "$bin/pg_ctl" -D "$data" -l "$WORK/pg/log" -w -o "-p $PGPORT -k $WORK/pg -c listen_addresses=127.0.0.1 -c fsync=off" start >/dev/null
    PGPID=$(head -1 "$data/postmaster.pid")
    log "PostgreSQL on 127.0.0.1:$PGPORT (pid $PGPID)"
    psql -q -h 127.0.0.1 -p "$PGPORT" -U postgres -c "CREATE DATABASE repositorio" >/dev/null
    local f
    for f in database/schema.sql $(ls database/*.sql | grep -v '^database/schema.sql$'); do
        psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$PGPORT" -U postgres -d repositorio -f "$f" >/dev/null
    done
}

set_ports() {
    # the built .config files name the default port, or the one of an earlier run; point them at the one of this run
    local f
    for f in "$@"; do
        sed -i -e "s/Port=[0-9]*;/Port=$PGPORT;/" "$f"
    done
}

build() {
    log "building"
    dotnet build src/Repositorio.Services.csproj -c $CONF -nologo -v q -clp:ErrorsOnly
    set_ports src/bin/$CONF/net48/Repositorio.Services.exe.config
}

start_stubs() {
    mkdir -p "$WORK/stubdados"
    dotnet build stubs/Stubs.csproj -c $CONF -nologo -v q -clp:ErrorsOnly >/dev/null
    mono stubs/bin/$CONF/net48/Stubs.exe "$STUBPORT" "Host=127.0.0.1;Port=$PGPORT;Database=repositorio;Username=postgres" "$WORK/stubdados" >"$WORK/stubs.log" 2>&1 &
    PIDS+=($!)
    local i
    for i in $(seq 50); do
        curl -s -o /dev/null "http://127.0.0.1:$STUBPORT/" && break
        sleep 0.2
    done
    export STUB_DADOS=$WORK/stubdados
    log "stand-in servers on 127.0.0.1:$STUBPORT (log $WORK/stubs.log)"
}

start_ftp() {
    mkdir -p "$WORK/ftp"
    /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$FTPPORT" -w -d "$WORK/ftp" >"$WORK/ftp.log" 2>&1 &
    PIDS+=($!)
    export FTP_DIR=$WORK/ftp FTPPORT
}

setup() {
    install_missing
    start_postgres
    build
    start_stubs
    start_ftp
    # the services write the Windows event log as files in eventlog/ (Mono), kept after the run
    export MONO_EVENTLOG_TYPE=local:$ROOT/eventlog PGPORT STUBPORT
}

case "$MODE" in
    test)
        setup
        dotnet build tests/Repositorio.Services.Tests/Repositorio.Services.Tests.csproj -c $CONF -nologo -v q -clp:ErrorsOnly
        out=tests/Repositorio.Services.Tests/bin/$CONF/net48
        set_ports "$out/Repositorio.Services.Tests.dll.config"
        nuget=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
        log "running the tests"
        mono "$nuget/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" "$out/Repositorio.Services.Tests.dll" -parallel none -noshadow "${@:2}"
        ;;
    start)
        [ -n "$NAME" ] || { echo "usage: bash run.sh start NAME" >&2; exit 2; }
        setup
        log "starting $NAME (Ctrl+C stops it)"
        mono src/bin/$CONF/net48/Repositorio.Services.exe "$NAME" &
        svc=$!
        trap 'kill -INT $svc 2>/dev/null || true' INT TERM
        wait $svc || wait $svc || true
        ;;
    *)
        echo "usage: bash run.sh test | bash run.sh start NAME" >&2
        exit 2
        ;;
esac
