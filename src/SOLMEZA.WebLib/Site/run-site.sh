#!/usr/bin/env bash
# Starts the web module's site on 127.0.0.1, with the outside hosts it calls stood in:
# the SQL Server stand-in (the VSA database, fresh each start), the licence server stand-in (it refuses every
# request), the Hermes stand-in (its web service and the runner that fires due endpoint events), fastcgi-mono-server4 serving this folder, and nginx in front of it. Build first: dotnet build OnlineBackup.slnx
#   run-site.sh start                                   fills bin/, starts the four, prints the site's address
#   run-site.sh signin <adminName> [--master] [--role <adminGroupId>]
#                                                       signs an admin in (stubs/VsaSignIn), prints the sessionId cookie value
#   run-site.sh stop                                    stops what start started (the pids it wrote)
# SITE_DIR (environment): serve a copy of this folder; WEBLIB_BIN: where the built SOLMEZA.WebLib.dll is. Ports (environment): SITE_PORT=8080 (nginx), FCGI_PORT=9000, SQL_PORT=1433, LICENCE_PORT=8090, HERMES_PORT=8091.
# bin/run-site.config points the site's settings at them. Run files (nginx.conf, logs, pids, the database file
# vsa.db, SQLite): RUN_DIR, else ${TMPDIR:-/tmp}/solmeza-site.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/../../.." && pwd)"
SITE="${SITE_DIR:-$ROOT/src/SOLMEZA.WebLib/Site}"   # SITE_DIR: serve a copy of this folder instead
RUN="${RUN_DIR:-${TMPDIR:-/tmp}/solmeza-site}"
SITE_PORT=${SITE_PORT:-8080} FCGI_PORT=${FCGI_PORT:-9000} SQL_PORT=${SQL_PORT:-1433} LICENCE_PORT=${LICENCE_PORT:-8090} HERMES_PORT=${HERMES_PORT:-8091}

wait_port() {
  for _ in $(seq 150); do (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done
  echo "nothing answers on 127.0.0.1:$1 (logs in $RUN)" >&2; return 1
}

start() {
  if [ -e "$RUN/pids" ]; then echo "already started: $0 stop" >&2; exit 1; fi
  mkdir -p "$RUN" "$SITE/bin"
  cp "${WEBLIB_BIN:-$ROOT/src/SOLMEZA.WebLib/bin/Debug}"/*.dll "$ROOT/stubs/netchartdir/bin/Debug/netchartdir.dll" \
     "$ROOT"/stubs/AlertMgmt/HermesWebService/bin/Debug/{Pridavex.AlertMgmt,Pridavex.Commons.Utility.HermesWebService}.dll "$SITE/bin/"
  echo "Data Source=127.0.0.1,$SQL_PORT;Initial Catalog=ksubscribers;User ID=sa;Password=sa" > "$RUN/connection"
  cat > "$SITE/bin/run-site.config" <<EOF
<appSettings>
  <add key="vsaConnectionString" value="$(cat "$RUN/connection")" />
  <add key="BillingServiceBaseAddress" value="http://127.0.0.1:$LICENCE_PORT/endpoints/" />
  <add key="HermesWebServiceUrl" value="http://127.0.0.1:$HERMES_PORT/" />
</appSettings>
EOF
  cat > "$RUN/nginx.conf" <<EOF
daemon off;
worker_processes 1;
pid $RUN/nginx.pid;
events { worker_connections 64; }
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/client_body;
  fastcgi_temp_path $RUN/fastcgi_temp;
  proxy_temp_path $RUN/proxy_temp;
  uwsgi_temp_path $RUN/uwsgi_temp;
  scgi_temp_path $RUN/scgi_temp;
  server {
    listen 127.0.0.1:$SITE_PORT;
    root $SITE;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
EOF
  rm -f "$RUN"/vsa.db*
  dotnet "$ROOT/out/stubs/SqlServer/SqlServerStandIn.dll" "$SQL_PORT" "$RUN/vsa.db" < /dev/null > "$RUN/sqlserver.log" 2>&1 &
  echo $! >> "$RUN/pids"
  dotnet "$ROOT/stubs/LicenceServer/bin/Debug/LicenceServer.dll" "$LICENCE_PORT" < /dev/null > "$RUN/licenceserver.log" 2>&1 &
  echo $! >> "$RUN/pids"
  mono "$ROOT/out/hermes/HermesRunner.exe" "$HERMES_PORT" "$(cat "$RUN/connection")" < /dev/null > "$RUN/hermes.log" 2>&1 &
  echo $! >> "$RUN/pids"
  fastcgi-mono-server4 --applications="/:$SITE" --socket="tcp:127.0.0.1:$FCGI_PORT" \
    --logfile="$RUN/fastcgi.log" --loglevels=Standard < /dev/null > "$RUN/fastcgi.out" 2>&1 &
  echo $! >> "$RUN/pids"
  nginx -p "$RUN" -c "$RUN/nginx.conf" -e "$RUN/nginx-error.log" < /dev/null > "$RUN/nginx.out" 2>&1 &
  echo $! >> "$RUN/pids"
  for port in "$SQL_PORT" "$LICENCE_PORT" "$HERMES_PORT" "$FCGI_PORT" "$SITE_PORT"; do wait_port "$port" || { stop; exit 1; }; done
  echo "site: http://127.0.0.1:$SITE_PORT/SOLMEZA/ASPx/  database: $(cat "$RUN/connection")"
}

stop() {
  if [ -e "$RUN/pids" ]; then
    kill $(cat "$RUN/pids") 2> /dev/null || true
    rm -f "$RUN/pids"
  fi
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  signin) shift; mono "$ROOT/stubs/VsaSignIn/bin/Debug/VsaSignIn.exe" "$(cat "$RUN/connection")" "$@" ;;
  *) echo "usage: $0 start | signin <adminName> [--master] [--role <adminGroupId>] | stop" >&2; exit 2 ;;
esac
