#!/usr/bin/env bash
# Starts the central-server stand-in (stubs/Server) in the background, building it first if needed.
# Does nothing when it is already running on that port.
#   stubs/start-server.sh [port] [data folder] [more options for the server, e.g. --max-megabytes N]
# The super administrator (company code ADMIN, user admin) gets the password in
# OBLEBEX_ADMIN_PASSWORD (default: oblebex-admin) on the first start of a data folder.
# The company databases go to the SQL Server stand-in (stubs/start-database.sh) on 127.0.0.1,14330.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:-8089}"
data="${2:-$HOME/.local/share/oblebex-server}"
exe="$here/Server/bin/Debug/net48/ObleBexServer.exe"

if curl -s -o /dev/null -m 2 "http://127.0.0.1:$port/api/me"; then
  echo "Something already answers on port $port."
  exit 0
fi

newest_source="$(find "$here/Server" "$here/../src" -name '*.cs' -newer "$exe" 2>/dev/null | head -1 || true)"
if [ ! -f "$exe" ] || [ -n "$newest_source" ]; then
  dotnet build "$here/Server/ObleBexServer.csproj" -nologo -v q >/dev/null
fi

mkdir -p "$data"
nohup mono "$exe" --port "$port" --data "$data" --admin-password "${OBLEBEX_ADMIN_PASSWORD:-oblebex-admin}" "${@:3}" \
  >>"$data/server.log" 2>&1 &
echo $! >"$data/server.pid"
for _ in $(seq 1 50); do
  if curl -s -o /dev/null -m 2 "http://127.0.0.1:$port/api/me"; then
    echo "ObleBex server stand-in on http://127.0.0.1:$port (data in $data, log in $data/server.log)"
    exit 0
  fi
  sleep 0.2
done
echo "The server did not start; see $data/server.log" >&2
exit 1
