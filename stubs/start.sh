#!/usr/bin/env bash
# Builds the program and starts it with every stand-in on 127.0.0.1; prints the URL. `bash stubs/start.sh stop` stops it.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run
web=$root/Meldevia.Web
stop() {
    for p in "$run"/*.pid; do [ -f "$p" ] && { kill "$(cat "$p")" 2>/dev/null || true; }; rm -f "$p"; done
    pkill -f "/applications=/:$web/" || true; pkill -f "nginx -c $run/nginx.conf" || true; pkill -f "$root/stubs/(Cloud|Azurite)/" || true
}
stop
[ "$1" = stop ] && exit 0
mkdir -p "$run"/{body,proxy,fastcgi,uwsgi,scgi}
dotnet build "$root/Meldevia.sln" -nologo -v q
mono "$root/stubs/Cloud/bin/Debug/net48/Meldevia.CloudStandIn.exe" 8100 "$web/App_Data/cloud.json" > "$run/cloud.log" 2>&1 &
echo $! > "$run/cloud.pid"
[ -d "$root/stubs/Azurite/node_modules" ] || (cd "$root/stubs/Azurite" && npm ci --no-audit --no-fund --loglevel=error)
mkdir -p "$run/azurite"
node "$root/stubs/Azurite/node_modules/azurite/dist/src/blob/main.js" --blobHost 127.0.0.1 --blobPort 10000 --location "$run/azurite" --silent --disableTelemetry > "$run/azurite.log" 2>&1 &
echo $! > "$run/azurite.pid"
fastcgi-mono-server4 /applications=/:"$web"/ /socket=tcp:127.0.0.1:9101 > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
sed -e "s|RUN/|$run/|g" -e "s|WEBDIR|$web|" "$root/stubs/Host/nginx.conf" > "$run/nginx.conf"
nginx -c "$run/nginx.conf" -p "$run"
for i in $(seq 60); do [ "$(curl -s -o "$run/first.txt" -w "%{http_code}" http://127.0.0.1:8080/api/meldevia/365/timerjob)" != 502 ] && break; sleep 1; done
echo "Meldevia is running at http://127.0.0.1:8080/"
