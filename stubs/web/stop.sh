#!/usr/bin/env bash
# Stops the stand-in web host that start.sh started.
top=$(cd "$(dirname "$0")/../.." && pwd)
work=${WORK_DIR:-$top/work}
[ -f "$work/nginx/nginx.pid" ] && nginx -p "$work/nginx" -c "$top/stubs/web/nginx.conf" -s stop
if [ -f "$work/fastcgi.pid" ]; then
  pid=$(cat "$work/fastcgi.pid")
  kill "$pid" 2>/dev/null
  for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
fi
rm -f "$work/fastcgi.pid"
exit 0
