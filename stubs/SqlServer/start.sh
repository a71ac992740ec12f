#!/usr/bin/env bash
# Stand-in for SQL Server: starts what the project's SQL Server connections need, from a fresh
# machine or again on a started one (a plain stand-in so the project's code can run; not a SQL Server).
#  1. installs PostgreSQL from Debian if missing, and starts its cluster;
#  2. stops the stand-in that this script started before on the same port, and builds it;
#  3. drops and recreates the database (default zalvazo) from database/schema.sql and seed.sql;
#  4. starts the stand-in in the background on 127.0.0.1:1433 and waits for the port.
# Settings: SQLSTANDIN_PORT (1433), SQLSTANDIN_DB (zalvazo). Log and pid: stubs/SqlServer/bin/standin-PORT.{log,pid}.
# With --keep, a stand-in that this script started and that still runs is left running with its data.
# Stop it with stubs/SqlServer/stop.sh (same SQLSTANDIN_PORT).
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(cd "$here/../.." && pwd)"
port="${SQLSTANDIN_PORT:-1433}"
db="${SQLSTANDIN_DB:-zalvazo}"
log="$here/bin/standin-$port.log"
pidfile="$here/bin/standin-$port.pid"

if [ "${1:-}" = "--keep" ] && [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; then
    echo "start.sh: the SQL Server stand-in already runs on port $port; its database is kept"
    exit 0
fi

as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi; }
sudo_() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }

if ! ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1; then
    echo "start.sh: installing PostgreSQL"
    sudo_ apt-get update -q
    sudo_ env DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
version="$(ls /usr/lib/postgresql | sort -V | tail -n 1)"
if ! pg_lsclusters -h | awk '{print $1"/"$2}' | grep -qx "$version/main"; then
    sudo_ pg_createcluster "$version" main
fi
if ! pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main" {print $4}' | grep -q online; then
    sudo_ pg_ctlcluster "$version" main start
fi
pgport="$(pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main" {print $3}')"
for _ in $(seq 1 30); do pg_isready -q -h 127.0.0.1 -p "$pgport" && break; sleep 1; done
as_postgres psql -q -p "$pgport" -c "ALTER USER postgres PASSWORD 'postgres'"
export SQLSTANDIN_PG="Host=127.0.0.1;Port=$pgport;Username=postgres;Password=postgres"

SQLSTANDIN_PORT="$port" bash "$here/stop.sh"
dotnet build "$here/SqlServerStandIn.csproj" -c Release -nologo -v q
dll="$here/bin/Release/net10.0/SqlServerStandIn.dll"

if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    echo "start.sh: port $port is taken by a process this script did not start" >&2
    exit 1
fi
dotnet "$dll" --init "$db" "$root/database/schema.sql" "$root/database/seed.sql"
SQLSTANDIN_PORT="$port" setsid nohup dotnet "$dll" >"$log" 2>&1 </dev/null &
echo $! >"$pidfile"
for _ in $(seq 1 60); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "start.sh: SQL Server stand-in ready: Server=127.0.0.1,$port;Database=$db;User Id=sa;Password=any;Encrypt=False;TrustServerCertificate=True"
        exit 0
    fi
    kill -0 "$(cat "$pidfile")" 2>/dev/null || break
    sleep 0.5
done
echo "start.sh: the stand-in did not start; see $log" >&2
cat "$log" >&2
exit 1
