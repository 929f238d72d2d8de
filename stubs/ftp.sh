#!/usr/bin/env bash
# The FTP server of the report upload fallback (Debian python3-pyftpdlib) on 127.0.0.1:2121,
# matching FTP.* in SPChainGang.config; its root is work/ftp and holds an SPChainGang folder.
#   stubs/ftp.sh start | stop
top=$(cd "$(dirname "$0")/.." && pwd)
work=${WORK_DIR:-$top/work}
case "$1" in
  start)
    mkdir -p "$work/ftp/SPChainGang"
    nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -w -d "$work/ftp" -u chaingang -P chaingang >"$work/ftp.log" 2>&1 &
    echo $! >"$work/ftp.pid"
    for _ in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/2121) 2>/dev/null && break; sleep 0.5; done
    echo "FTP server on 127.0.0.1:2121 (root $work/ftp)" ;;
  stop)
    [ -f "$work/ftp.pid" ] && kill "$(cat "$work/ftp.pid")" 2>/dev/null
    rm -f "$work/ftp.pid" ;;
  *) echo "usage: stubs/ftp.sh start|stop" >&2; exit 2 ;;
esac
