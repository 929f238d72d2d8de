#!/usr/bin/env bash
# Runs the Timer Service stand-in (stubs/TimerService) on the work farm store: run NAME... | run-due | deactivate-feature SITE-URL FEATURE-ID
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
work=${WORK_DIR:-$top/work}
mkdir -p "$work"
[ -f "$work/farm.xml" ] || cp "$top/stubs/farm.xml" "$work/farm.xml"
export SP_FARM_STORE=$work/farm.xml SP_SETUP_ROOT=$top/001_TelroVoSPChainGangCore MONO_IOMAP=all
exec mono "$top/stubs/TimerService/bin/Debug/net48/TimerService.exe" "$@"
