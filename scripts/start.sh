#!/usr/bin/env bash
# Publishes TelviRio and starts it under Wine, on the current display or a private Xvfb.
set -euo pipefail
. "$(dirname "$0")/env.sh"
bash "$ROOT/scripts/setup.sh"
dotnet publish "$ROOT/src" -c Release -r win-x64 --self-contained -o "$OUT" -v q -nologo
ensure_display
echo "TelviRio is starting on display $DISPLAY."
wine "$OUT/TelviRio.exe"
