#!/usr/bin/env bash
# Installs and starts what the gateway needs on this machine, then runs the tests or the gateway.
#   bash run.sh test    fresh database, Mongo stand-in and gateway started, all tests run
#   bash run.sh start   the same fresh hosts, then the gateway in Development
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
sql=src/dal/Dal.PostgreSQL/Sql
mongo_port=27017
pids=()

install_hosts() {
    if ! command -v pg_ctlcluster >/dev/null || ! command -v rabbitmq-server >/dev/null; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql rabbitmq-server >/dev/null
    fi
}

start_postgresql() {
    local version
    version=$(pg_lsclusters -h | awk 'NR==1 {print $1}')
    pg_ctlcluster "$version" main start 2>/dev/null || true
    until runuser -u postgres -- pg_isready -q -h 127.0.0.1; do sleep 1; done
    local psql="runuser -u postgres -- psql -q -v ON_ERROR_STOP=1"
    if [ "${1:-}" = fresh ]; then
        $psql -c "DROP DATABASE IF EXISTS selrotia WITH (FORCE)"
    fi
    $psql -tc "SELECT 1 FROM pg_roles WHERE rolname = 'selrotia'" | grep -q 1 ||
        $psql -c "CREATE ROLE selrotia LOGIN PASSWORD 'selrotia'"
    if ! $psql -tc "SELECT 1 FROM pg_database WHERE datname = 'selrotia'" | grep -q 1; then
        $psql -c "CREATE DATABASE selrotia OWNER selrotia"
        PGPASSWORD=selrotia psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U selrotia -d selrotia -f $sql/schema.sql -f $sql/seed.sql $(printf -- '-f %s ' $sql/seed-*.sql)
    fi
}

start_rabbitmq() {
    rabbitmqctl -q status >/dev/null 2>&1 || rabbitmq-server -detached
    until rabbitmqctl -q await_startup >/dev/null 2>&1; do sleep 1; done
    if [ "${1:-}" = fresh ]; then
        rabbitmqctl -q stop_app && rabbitmqctl -q reset && rabbitmqctl -q start_app
    fi
}

wait_port() {
    until (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null; do sleep 1; done
}

start_mongo() {
    dotnet build -v q -nologo stubs/MongoServer/MongoServer.csproj >/dev/null
    dotnet stubs/MongoServer/bin/Debug/net10.0/MongoServer.dll $mongo_port >/dev/null &
    pids+=($!)
    wait_port $mongo_port
}

start_gateway() {
    dotnet build -v q -nologo src/SelroTia/SelroTia.csproj >/dev/null
    cd src/SelroTia
    ASPNETCORE_ENVIRONMENT=Development exec dotnet bin/Debug/net10.0/SelroTia.dll
}

stop_started() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait
}
trap stop_started EXIT

install_hosts
case "${1:-}" in
    test)
        start_rabbitmq fresh
        start_postgresql fresh
        start_mongo
        dotnet build -v q -nologo SelroTia.slnx >/dev/null
        start_gateway > gateway.log 2>&1 &
        pids+=($!)
        wait_port 5000
        dotnet test -nologo --no-build SelroTia.slnx
        ;;
    start)
        start_rabbitmq fresh
        start_postgresql fresh
        start_mongo
        start_gateway &
        pids+=($!)
        wait $!
        ;;
    *)
        echo "usage: bash run.sh test|start" >&2
        exit 2
        ;;
esac
