#!/usr/bin/env bash
# Stand-in for SQL Server: stops the stand-in that start.sh started on SQLSTANDIN_PORT (1433), by
# its pid file, and with --postgres also the PostgreSQL cluster. A plain stand-in so the project's
# code can run; not a SQL Server.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
pidfile="$here/bin/standin-${SQLSTANDIN_PORT:-1433}.pid"
if [ -f "$pidfile" ]; then
    pid="$(cat "$pidfile")"
    if kill "$pid" 2>/dev/null; then
        for _ in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
        echo "stop.sh: stopped the SQL Server stand-in (pid $pid)"
    fi
    rm -f "$pidfile"
fi
if [ "${1:-}" = "--postgres" ]; then
    version="$(ls /usr/lib/postgresql | sort -V | tail -n 1)"
    if [ "$(id -u)" = 0 ]; then pg_ctlcluster "$version" main stop || true; else sudo pg_ctlcluster "$version" main stop || true; fi
fi
