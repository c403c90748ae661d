#!/usr/bin/env bash
# Stand-in for the outside launcher, the desktop program that starts the FuturesTester.Web site
# under supervision (not part of this code). Like it, this script starts the site with
# FUTURES_TESTER_SUPERVISED=1, FUTURES_TESTER_DATA and FUTURES_TESTER_PARENT_PID, starts it again
# when it exits with 42 (/api/restart), and stops with the site's code otherwise: 0 after /api/quit,
# 3 when another site already holds the data folder's lock. Exit code 43 (an update downloaded, the
# installer named in updates/pending.json) is only reported: this stand-in installs nothing.
#
# Usage: stubs/launcher.sh [FuturesTester.Web.dll]
#   default dll (after `dotnet build FuturesTester.sln`): the copy in FuturesTester.Cli's output folder, where the
#   Cli the site starts for coin runs stands beside it; without it, FuturesTester.Web's own output
#   data: FUTURES_TESTER_DATA, default <repo>/data; address: FUTURES_TESTER_URL, default http://127.0.0.1:5074
set -u
repo=$(cd "$(dirname "$0")/.." && pwd)
dll=${1:-$repo/FuturesTester.Cli/bin/Debug/net10.0/FuturesTester.Web.dll}
[ -f "$dll" ] || dll=$repo/FuturesTester.Web/bin/Debug/net10.0/FuturesTester.Web.dll
export FUTURES_TESTER_SUPERVISED=1
export FUTURES_TESTER_DATA=${FUTURES_TESTER_DATA:-$repo/data}
export FUTURES_TESTER_PARENT_PID=$$
mkdir -p "$FUTURES_TESTER_DATA"
while true; do
  dotnet "$dll"
  code=$?
  case $code in
    42) echo "launcher: the site asked for a restart — starting it again" ;;
    43) echo "launcher: the site asked for an update (updates/pending.json) — this stand-in does not install"; exit 43 ;;
    *) echo "launcher: the site exited with $code"; exit $code ;;
  esac
done
