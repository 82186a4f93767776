#!/usr/bin/env bash
# Starts the database for running the program and its tests on a machine without SQL Server:
# PostgreSQL on a private data folder, and the SQL Server stand-in (stubs/SqlServer) in front of it,
# which speaks SQL Server's protocol and T-SQL. Creates the database MyCars from src/Data/Schema.sql
# when it is new. Does nothing when both already run. Returns once the stand-in accepts connections.
# When Schema.sql has changed since the database was made, the database is made again only on CI
# or with OBLEBEX_DB_RESET=1 (its rows are lost); otherwise a warning is printed.
#   OBLEBEX_DB_DIR   folder for the data and logs (default /var/tmp/oblebex-sqlserver)
#   OBLEBEX_PG_PORT  PostgreSQL's port on 127.0.0.1 (default 54330)
#   OBLEBEX_SQL_PORT the stand-in's port on 127.0.0.1 (default 14330)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "$here/.." && pwd)"
dir="${OBLEBEX_DB_DIR:-/var/tmp/oblebex-sqlserver}"
pgport="${OBLEBEX_PG_PORT:-54330}"
sqlport="${OBLEBEX_SQL_PORT:-14330}"
# The newest PostgreSQL's programs; PostgreSQL is installed when they lack initdb.
newest_pgbin() { ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1 || true; }
pgbin="$(newest_pgbin)"
if ! [ -x "$pgbin/initdb" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
  pgbin="$(newest_pgbin)"
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

# PostgreSQL refuses to run as root, so it runs as the postgres user.
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

mkdir -p "$dir"
if [ "$(id -u)" = 0 ]; then chown postgres "$dir"; fi
if ! [ -f "$dir/pgdata/PG_VERSION" ]; then
  as_pg "$pgbin/initdb" -D "$dir/pgdata" -U postgres --auth=trust -E UTF8 --locale=C.UTF-8 >"$dir/initdb.log"
fi
if ! as_pg "$pgbin/pg_ctl" -D "$dir/pgdata" status >/dev/null 2>&1; then
  as_pg "$pgbin/pg_ctl" -D "$dir/pgdata" -l "$dir/postgres.log" -w \
    -o "-p $pgport -c listen_addresses=127.0.0.1 -k $dir" start >/dev/null
fi

app="$dir/standin"
if ! listening "$sqlport"; then
  dotnet build "$here/SqlServer/SqlServer.csproj" -c Release -o "$app" -nologo -v q >"$dir/build.log"
  pg="Host=127.0.0.1;Port=$pgport;Username=postgres"
  sum="$(sha256sum "$root/src/Data/Schema.sql" | cut -d' ' -f1)"
  drop=()
  if [ -f "$dir/schema.sha256" ] && [ "$(cat "$dir/schema.sha256")" != "$sum" ]; then
    if [ "${CI:-}" = true ] || [ "${OBLEBEX_DB_RESET:-}" = 1 ]; then drop=(--drop MyCars)
    else echo "src/Data/Schema.sql has changed since MyCars was made; OBLEBEX_DB_RESET=1 makes it again (its rows are lost)." >&2; fi
  fi
  dotnet "$app/SqlServerStandIn.dll" --postgres "$pg" "${drop[@]}" --create MyCars "$root/src/Data/Schema.sql"
  if [ -n "${drop[*]}" ] || [ ! -f "$dir/schema.sha256" ]; then echo "$sum" >"$dir/schema.sha256"; fi
  nohup dotnet "$app/SqlServerStandIn.dll" --postgres "$pg" --port "$sqlport" >"$dir/standin.log" 2>&1 &
  for i in $(seq 1 100); do listening "$sqlport" && break; sleep 0.2; done
  listening "$sqlport" || { cat "$dir/standin.log" >&2; exit 1; }
fi
