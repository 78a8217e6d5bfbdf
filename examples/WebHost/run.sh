#!/usr/bin/env bash
# Builds the web host and serves it on http://127.0.0.1:8085 in the foreground, with the licence
# server's and the remote-write endpoint's stand-ins; Ctrl-C stops it.
set -euo pipefail
site=$(cd "$(dirname "$0")" && pwd)
stubs=$(cd "$site/../../stubs" && pwd)
tmp=$(mktemp -d /tmp/evbetix-webhost.XXXXXX)
dotnet build "$site/WebHost.csproj" -nologo -v q
sed -e "s|@SITE@|$site|g" -e "s|@TMP@|$tmp|g" -e "s|@STUBS@|$stubs|g" "$site/nginx.conf" > "$tmp/nginx.conf"
fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:9011 &
fastcgi=$!
trap 'kill $fastcgi 2>/dev/null; rm -rf "$tmp"' EXIT
echo "Serving on http://127.0.0.1:8085"
nginx -c "$tmp/nginx.conf"
