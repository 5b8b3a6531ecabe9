#!/usr/bin/env bash
# Installs what the back end needs where it is missing (Mono, fastcgi-mono-server4, nginx), starts
# PostgreSQL and creates the role and database of the connection string "ScContext".
set -e
if ! command -v mono >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends mono-complete mono-fastcgi-server4 nginx-light
fi
# A lock file left by a server that is no longer running blocks the start when its PID is reused.
pg_isready -q || { rm -f /var/run/postgresql/.s.PGSQL.5432*; service postgresql start; }
sql() { su postgres -c "psql -tAc \"$1\""; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'backend'")" = 1 ] || sql "CREATE ROLE backend LOGIN PASSWORD 'backend'"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname = 'backend'")" = 1 ] || sql "CREATE DATABASE backend OWNER backend"
