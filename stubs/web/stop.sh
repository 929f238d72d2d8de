#!/usr/bin/env bash
# Stops the stand-in web host that start.sh started.
top=$(cd "$(dirname "$0")/../.." && pwd)
work=${WORK_DIR:-$top/work}
[ -f "$work/nginx/nginx.pid" ] && nginx -p "$work/nginx" -c "$top/stubs/web/nginx.conf" -s stop
[ -f "$work/fastcgi.pid" ] && kill "$(cat "$work/fastcgi.pid")" 2>/dev/null
rm -f "$work/fastcgi.pid"
exit 0
