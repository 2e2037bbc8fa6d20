#!/usr/bin/env bash
# Builds the product, lays the site out under site/ and serves it on http://127.0.0.1:8080/
# (nginx in front of fastcgi-mono-server4; WELTETIA_PORT sets another port). `./start.sh stop` stops both.
# The farm's persisted objects are kept across starts in farm/farm.bin.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
site=$root/site
run=$site/run
port=${WELTETIA_PORT:-8080}
farm=$root/farm
export LANG=en_US.UTF-8 MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

stop() {
  if [ -f "$run/nginx.pid" ]; then nginx -c "$run/nginx.conf" -s stop 2>/dev/null || true; fi
  if [ -f "$run/fastcgi.pid" ]; then kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true; rm -f "$run/fastcgi.pid"; fi
}
if [ "${1:-}" = "stop" ]; then stop; exit 0; fi
stop

dotnet build host/Host.csproj -nologo -v q
rm -rf "$site"
mkdir -p "$site/bin" "$run" "$farm"
cp host/bin/Debug/*.dll host/bin/Debug/*.pdb "$site/bin/" 2>/dev/null || true
cp -r host/web.config host/default.aspx host/seed.json host/seed "$site/"
# The folders SharePoint maps: Layouts at /_layouts, ControlTemplates at /_CONTROLTEMPLATES.
for part in Weltetia.*/ Dev.*/; do
  [ -d "$part/Layouts" ] && mkdir -p "$site/_layouts" && cp -r "$part/Layouts/." "$site/_layouts/"
  [ -d "$part/ControlTemplates" ] && mkdir -p "$site/_CONTROLTEMPLATES" && cp -r "$part/ControlTemplates/." "$site/_CONTROLTEMPLATES/"
  [ -d "$part/Resources" ] && mkdir -p "$site/Resources" && cp -r "$part/Resources/." "$site/Resources/"
done
sed -e "s#@SITE@#$site#g" -e "s#@RUN@#$run#g" -e "s#@PORT@#$port#g" -e "s#@FCGI@#$((port + 1000))#g" host/nginx.conf > "$run/nginx.conf"

WELTETIA_FARM=$farm/farm.bin WELTETIA_RESOURCES=$site/Resources WELTETIA_SITE_URL=http://127.0.0.1:$port setsid fastcgi-mono-server4 /applications=/:"$site" \
  /socket=tcp:127.0.0.1:$((port + 1000)) > "$run/fastcgi.log" 2>&1 < /dev/null &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf"
for _ in $(seq 1 60); do
  if curl -sf -o /dev/null http://127.0.0.1:$port/; then break; fi
  sleep 1
done
echo "Serving http://127.0.0.1:$port/ (stop with ./start.sh stop)"
