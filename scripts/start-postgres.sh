#!/usr/bin/env bash
# Starts a local PostgreSQL for the SQL Server stand-in (it refuses to run as root, so root runs it
# as the postgres user): start-postgres.sh [DIR] [PORT], by default /tmp/filehoster-pg and 5433.
# Creates the cluster on first use; does nothing when it already runs.
set -euo pipefail
dir=${1:-/tmp/filehoster-pg} port=${2:-5433}
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
mkdir -p "$dir"
[ "$(id -u)" = 0 ] && chown postgres "$dir"
[ -f "$dir/data/PG_VERSION" ] || as_postgres "$bin/initdb" -D "$dir/data" -A trust -U postgres >/dev/null
as_postgres "$bin/pg_ctl" -D "$dir/data" status >/dev/null 2>&1 ||
  as_postgres "$bin/pg_ctl" -D "$dir/data" -o "-p $port -k /tmp -h 127.0.0.1" -l "$dir/log" -w start >/dev/null
echo "PostgreSQL on 127.0.0.1:$port (user postgres, no password)"
