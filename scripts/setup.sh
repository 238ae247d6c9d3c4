#!/usr/bin/env bash
# Installs what the runs need and makes the project's Wine prefix. Safe to run again.
set -euo pipefail
. "$(dirname "$0")/env.sh"
need=()
for p in wine wine64 xvfb xauth gcc-mingw-w64-x86-64 ca-certificates openssl; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
if [ ! -f "$WINEPREFIX/system.reg" ]; then
  wineboot -i >/dev/null 2>&1
  wineserver -w
fi
