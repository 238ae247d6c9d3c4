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
