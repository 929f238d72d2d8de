#!/usr/bin/env bash
# Starts the stand-in web host on http://localhost:8080: nginx in front of fastcgi-mono-server4,
# serving the sites of the work farm store and Central Administration (/_admin/SPChainGang/SPChainGangWarden.aspx).
set -euo pipefail
top=$(cd "$(dirname "$0")/../.." && pwd)
work=${WORK_DIR:-$top/work}
root=$work/webroot
mkdir -p "$work/nginx/tmp" "$root/bin"
[ -f "$work/farm.xml" ] || cp "$top/stubs/farm.xml" "$work/farm.xml"
cp "$top/stubs/web/web.config" "$root/"
cp "$top/002_TelroVoSPChainGangWeb/bin/Debug/net48/"*.dll "$root/bin/"
rm -rf "$root/_admin" "$root/_controltemplates"
cp -r "$top/002_TelroVoSPChainGangWeb/TEMPLATE/ADMIN" "$root/_admin"
cp -r "$top/002_TelroVoSPChainGangWeb/TEMPLATE/CONTROLTEMPLATES" "$root/_controltemplates"
SP_FARM_STORE=$work/farm.xml SP_SETUP_ROOT=$top/001_TelroVoSPChainGangCore MONO_IOMAP=all \
  nohup fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:9000 >"$work/fastcgi.log" 2>&1 &
echo $! >"$work/fastcgi.pid"
nginx -p "$work/nginx" -c "$top/stubs/web/nginx.conf"
for _ in $(seq 1 60); do
  case $(curl -s -o /dev/null -w "%{http_code}" "http://localhost:8080/sites/chaingang/default.aspx") in 000|502) ;; *) break ;; esac
  sleep 1
done
echo "web host on http://localhost:8080 (farm store $work/farm.xml)"
