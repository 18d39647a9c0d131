#!/usr/bin/env bash
# Starts a local PostgreSQL for the example host and the tests: data in a folder outside the repo
# (PGDATA_DIR, default /tmp/talrenia-reporting-pg), listening on 127.0.0.1:5432 only, superuser
# "postgres" with trust authentication. Run as root, the server runs as the postgres user.
set -euo pipefail
data="${PGDATA_DIR:-/tmp/talrenia-reporting-pg}"
bin="$(dirname "$(readlink -f "$(command -v pg_ctl)")")"
as_owner() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if "$bin/pg_isready" -q -h 127.0.0.1 -p 5432; then
  echo "PostgreSQL already answers on 127.0.0.1:5432"
  exit 0
fi
if [ ! -s "$data/PG_VERSION" ]; then
  mkdir -p "$data"
  [ "$(id -u)" = 0 ] && chown postgres: "$data"
  as_owner "$bin/initdb" -D "$data" -U postgres --auth=trust >/dev/null
fi
as_owner "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
  -o "-c listen_addresses=127.0.0.1 -c port=5432 -c unix_socket_directories=$data" start
