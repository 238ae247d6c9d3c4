# Sourced by the other scripts: the project's own Wine prefix and display.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export WINEPREFIX="$ROOT/.wine" WINEARCH=win64 WINEDEBUG=-all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
OUT="$ROOT/out/win"
# A display for the window: the current one, else a private Xvfb.
ensure_display() {
  if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:87
    pgrep -f "Xvfb $DISPLAY" >/dev/null || { Xvfb "$DISPLAY" -screen 0 1280x900x24 >/dev/null 2>&1 & sleep 1; }
  fi
}
