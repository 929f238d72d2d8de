#!/usr/bin/env bash
# Builds the solution, starts the stand-in web host and the FTP server on a fresh work/test folder,
# runs the tests, and stops both.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
export WORK_DIR=$top/work/test MONO_IOMAP=all
rm -rf "$WORK_DIR"
mkdir -p "$WORK_DIR"
dotnet build "$top/TelroVoSPChainGang.sln"
trap '"$top/stubs/web/stop.sh"; "$top/stubs/ftp.sh" stop' EXIT
"$top/stubs/web/start.sh"
"$top/stubs/ftp.sh" start
dotnet test "$top/tests/Tests.csproj" --no-build
