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
# The backend replacement's proxy certificate, made on this machine and trusted through
# Debian's ca-certificates, which Wine reads.
certs="$ROOT/.certs"
if [ ! -f "$certs/proxy.pfx" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=TelviRio backend stand-in" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" -addext "extendedKeyUsage=serverAuth" \
    -keyout "$certs/proxy.key" -out "$certs/proxy.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 \
    -inkey "$certs/proxy.key" -in "$certs/proxy.crt" -out "$certs/proxy.pfx"
fi
if ! cmp -s "$certs/proxy.crt" /usr/local/share/ca-certificates/telvirio-backend.crt; then
  cp "$certs/proxy.crt" /usr/local/share/ca-certificates/telvirio-backend.crt
  update-ca-certificates >/dev/null 2>&1
fi
# The stand-ins for what Wine lacks (stubs/windows), built and installed into the prefix:
# netsh.exe in place of Wine's, Wine's own iphlpapi beside it as iphlpwine.dll for the
# iphlpapi stand-in to forward to, and wireguard.dll and iphlpapi.dll kept in stubs/ for the
# scripts to put beside TelviRio.exe.
src="$ROOT/stubs/windows" sys="$WINEPREFIX/drive_c/windows/system32" built="$WINEPREFIX/stubs"
wine_dlls=/usr/lib/x86_64-linux-gnu/wine/x86_64-windows
mkdir -p "$built"
cp "$wine_dlls/iphlpapi.dll" "$sys/iphlpwine.dll"
ours=$(grep -oE 'WINAPI [A-Za-z0-9]+\(' "$src/iphlpapi.c" | sed -E 's/WINAPI |\(//g')
{ echo EXPORTS
  x86_64-w64-mingw32-objdump -p "$wine_dlls/iphlpapi.dll" | sed -n '/Ordinal\/Name Pointer/,/^$/p' |
    grep -oE '\] [A-Za-z0-9_]+' | cut -c3- | grep -vxF "$ours" | sed 's/.*/  &=iphlpwine.&/'
} > "$built/iphlpapi.def"
x86_64-w64-mingw32-gcc -shared -O2 -o "$built/iphlpapi.dll" "$src/iphlpapi.c" "$built/iphlpapi.def" -lws2_32
x86_64-w64-mingw32-gcc -shared -O2 -o "$built/wireguard.dll" "$src/wireguard.c"
x86_64-w64-mingw32-gcc -O2 -o "$sys/netsh.exe" "$src/netsh.c"
for exe in TelviRio.exe TelviRio.Tests.exe; do
  wine reg add "HKCU\\Software\\Wine\\AppDefaults\\$exe\\DllOverrides" /v iphlpapi /d native,builtin /f >/dev/null 2>&1
done
wine reg add "HKCU\\Software\\Wine\\DllOverrides" /v netsh.exe /d native,builtin /f >/dev/null 2>&1
# Windows opens .log files in Notepad, as Open log expects; Wine's prefix has no such entry.
wine reg add "HKCR\\.log" /ve /d txtfile /f >/dev/null 2>&1
wineserver -w
