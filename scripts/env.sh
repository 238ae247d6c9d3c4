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
# TelviRio published for win-x64 into $OUT, with the Windows stand-ins beside it.
publish_app() {
  dotnet publish "$ROOT/src" -c Release -r win-x64 --self-contained -o "$OUT" -v q -nologo &&
    cp "$WINEPREFIX/stubs/wireguard.dll" "$WINEPREFIX/stubs/iphlpapi.dll" "$OUT/"
}
