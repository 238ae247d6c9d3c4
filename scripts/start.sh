#!/usr/bin/env bash
# Starts the VPN backend's replacement on 127.0.0.1, then publishes TelviRio and starts it under
# Wine, on the current display or a private Xvfb. Extra arguments go to the backend, such as
# --account you@example.org:password to make an account at start.
set -euo pipefail
. "$(dirname "$0")/env.sh"
bash "$ROOT/scripts/setup.sh"
dotnet build "$ROOT/stubs/Backend" -v q -nologo
publish_app
dotnet "$ROOT/stubs/Backend/bin/Debug/net10.0/Backend.dll" --cert "$ROOT/.certs/proxy.pfx" "$@" &
backend=$!
trap 'kill $backend 2>/dev/null' EXIT
sleep 2
ensure_display
echo "TelviRio is starting on display $DISPLAY."
wine "$OUT/TelviRio.exe"
