#!/usr/bin/env bash
# Starts LanveTix against the stand-ins in this folder: builds the helper, the Win32 stand-in
# library (win32.c), the stand-in launcher and patcher; generates the stand-in release and the
# sample game folders (make-release.py); serves the release over HTTPS with nginx for
# game-portal.example and its download and launcher hosts; then runs the helper under Mono, under
# Xvfb when no display is set. Usage: stubs/start.sh [game folder]. Stopping the helper stops nginx.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
out="$here/out"
mkdir -p "$out/bin" "$out/tmp"

dotnet build "$top/LanveTix.csproj" -nologo -v q
gcc -shared -fPIC -O2 -o "$out/libwin32stub.so" "$here/win32.c" -ldl
# The launcher and patcher are built once, so the release's hashes stay the same between runs.
[ -f "$out/貓貓TMS登入器.exe" ] || mcs -nologo -target:winexe -r:System.Windows.Forms.dll -r:System.Drawing.dll -out:"$out/貓貓TMS登入器.exe" "$here/launcher/Launcher.cs"
[ -f "$out/UpgradePatch.exe" ] || mcs -nologo -out:"$out/UpgradePatch.exe" "$here/patcher/Patcher.cs"
python3 "$here/make-release.py" "$out" "$out/貓貓TMS登入器.exe" "$out/UpgradePatch.exe"

# A CA of our own signs the certificate for the three release hosts; Mono is told to trust it. Its
# name is new each time, so Mono adds it beside any CA an earlier checkout made.
if [ ! -f "$out/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=LanveTix stand-in CA $(date +%s%N)" -keyout "$out/ca.key" -out "$out/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=game-portal.example" -keyout "$out/server.key" -out "$out/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:game-portal.example,DNS:download.game-portal.example,DNS:launcher.game-portal.example\n' > "$out/san.ext"
  openssl x509 -req -in "$out/server.csr" -CA "$out/ca.pem" -CAkey "$out/ca.key" -CAcreateserial -days 3650 -extfile "$out/san.ext" -out "$out/server.pem" 2>/dev/null
fi
cert-sync --user "$out/ca.pem" >/dev/null
grep -q ' game-portal.example' /etc/hosts || echo '127.0.0.1 game-portal.example download.game-portal.example launcher.game-portal.example' >> /etc/hosts

cat > "$out/nginx.conf" <<CONF
daemon off;
worker_processes 1;
pid $out/nginx.pid;
error_log $out/nginx-error.log;
events {}
http {
  access_log $out/nginx-access.log;
  client_body_temp_path $out/tmp; proxy_temp_path $out/tmp; fastcgi_temp_path $out/tmp; uwsgi_temp_path $out/tmp; scgi_temp_path $out/tmp;
  types { application/json json; application/zip zip; }
  default_type application/octet-stream;
  server {
    listen 443 ssl;
    server_name game-portal.example download.game-portal.example launcher.game-portal.example;
    ssl_certificate $out/server.pem;
    ssl_certificate_key $out/server.key;
    root $out/www;
  }
}
CONF
nginx -p "$out" -c "$out/nginx.conf" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT

# Mono maps kernel32.dll and user32.dll onto the stand-in library through its config.
{ sed '$d' /etc/mono/config
  echo "	<dllmap dll=\"kernel32.dll\" target=\"$out/libwin32stub.so\" os=\"!windows\"/>"
  echo "	<dllmap dll=\"user32.dll\" target=\"$out/libwin32stub.so\" os=\"!windows\"/>"
  echo "</configuration>"; } > "$out/mono-config"
# Explorer stand-in: records what it was asked to show.
printf '#!/bin/sh\n# Stand-in for Explorer: records its arguments.\necho "$*" >> "%s/explorer.log"\n' "$out" > "$out/bin/explorer.exe"
chmod +x "$out/bin/explorer.exe"
export MONO_CONFIG="$out/mono-config" PATH="$out/bin:$PATH"
# A folder given on the command line is made absolute, as Windows hands it over.
[ $# -gt 0 ] && set -- "$(realpath "$1")"

if [ -n "${DISPLAY:-}" ]; then
  mono "$top/bin/Debug/net48/LanveTix.exe" "$@"
else
  xvfb-run -a -s "-screen 0 1024x900x24" mono "$top/bin/Debug/net48/LanveTix.exe" "$@"
fi
