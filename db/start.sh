#!/bin/sh
# Starts Debian's PostgreSQL 15 on 127.0.0.1:5432 and makes the database ConstructionApp signs in to:
# role builder (password secret), database dbwork owned by it, and db/schema.sql. Run as root;
# each step is skipped when already done.
set -e
here=$(cd "$(dirname "$0")" && pwd)
pg_lsclusters -h | grep -q '^15 main ' || pg_createcluster 15 main
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start -o "-c listen_addresses=127.0.0.1"
until pg_isready -q -h 127.0.0.1 -p 5432; do sleep 1; done
q() { su postgres -c "psql -p 5432 -tAc \"$1\""; }
[ "$(q "SELECT 1 FROM pg_roles WHERE rolname = 'builder'")" = 1 ] || q "CREATE ROLE builder LOGIN PASSWORD 'secret'"
[ "$(q "SELECT 1 FROM pg_database WHERE datname = 'dbwork'")" = 1 ] || q "CREATE DATABASE dbwork OWNER builder"
export PGPASSWORD=secret
if [ "$(psql -h 127.0.0.1 -p 5432 -U builder -d dbwork -tAc "SELECT 1 FROM pg_namespace WHERE nspname = 'app_data'")" != 1 ]; then
    psql -h 127.0.0.1 -p 5432 -U builder -d dbwork -v ON_ERROR_STOP=1 -q -f "$here/schema.sql"
fi
