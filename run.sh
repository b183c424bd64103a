#!/usr/bin/env bash
# Builds the project and starts it on 127.0.0.1: PostgreSQL (if it is down), the database and its
# tables, the file warehouse stand-in, fastcgi-mono-server4 and nginx.
#   bash run.sh        starts the site, prints its URL and runs until stopped (Ctrl-C)
#   bash run.sh test   starts the site, runs the tests, stops
# It stops only what it started, by process id.
set -eu
cd "$(dirname "$0")"
root=$(pwd)
run="$root/.run"
mkdir -p "$run/body" "$run/fcgi"
port=${PLM_PORT:-8080}
url="http://127.0.0.1:$port"
pids=()
stop() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  for pid in "${pids[@]}"; do while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done; done
}
trap stop EXIT
trap 'exit 130' INT TERM

dotnet build "$root/Kingdee.K3.PLM.OpenApi.FileService.slnx" -nologo -v q

# PostgreSQL
read -r pgver pgcluster _ pgstatus _ < <(pg_lsclusters -h | head -n 1)
if [ "$pgstatus" != online ]; then
  pg_ctlcluster "$pgver" "$pgcluster" start
  pids+=("$(head -n 1 "/var/lib/postgresql/$pgver/$pgcluster/postmaster.pid")")
fi
psql_admin() { su postgres -c "psql -q -tA -c \"$1\""; }
[ "$(psql_admin "select 1 from pg_roles where rolname='plm'")" = 1 ] || psql_admin "create role plm login password 'plm'"
[ "$(psql_admin "select 1 from pg_database where datname='plm'")" = 1 ] || psql_admin "create database plm owner plm"
PGPASSWORD=plm PGOPTIONS='-c client_min_messages=warning' psql -q -h 127.0.0.1 -U plm -d plm -v ON_ERROR_STOP=1 -f src/Schema.sql -f stubs/HostTables.sql

# The file warehouse stand-in
export PLM_WAREHOUSE_DIR="$run/warehouse"
mono stubs/Warehouse/bin/Debug/net48/Kingdee.WarehouseStub.exe http://127.0.0.1:8091/ "$PLM_WAREHOUSE_DIR" > "$run/warehouse.log" 2>&1 &
pids+=($!)

# The web host
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$root/site" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
pids+=($!)
cat > "$run/nginx.conf" <<CONF
daemon off; pid $run/nginx.pid; error_log $run/nginx-error.log;
events {}
http { access_log off; client_body_temp_path $run/body; fastcgi_temp_path $run/fcgi;
  server { listen 127.0.0.1:$port; root $root/site;
    location / { fastcgi_pass 127.0.0.1:9000; include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO ""; fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name; } } }
CONF
nginx -c "$run/nginx.conf" &
pids+=($!)
for _ in $(seq 1 120); do
  curl -sf -o /dev/null "$url/MobileSignIn.ashx?userId=0" && break
  sleep 1
done
echo "The site is at $url/PLMHandler.ashx"

if [ "${1:-}" = test ]; then
  PLM_URL="$url" dotnet test "$root/Kingdee.K3.PLM.OpenApi.FileService.slnx" -nologo
else
  wait
fi
