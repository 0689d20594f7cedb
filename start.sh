#!/bin/bash
# Builds the page, starts MariaDB (loading db/schema.sql once), fastcgi-mono-server4 and nginx on 127.0.0.1:$PORT.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
dotnet build PaymentGateway.csproj
mkdir -p log
service mariadb start
if ! mariadb -e 'USE pg' 2>/dev/null; then
  mariadb -e "CREATE DATABASE pg; CREATE USER pg@localhost IDENTIFIED BY 'pg'; GRANT ALL ON pg.* TO pg@localhost;"
  mariadb pg < db/schema.sql
fi
pkill -f fastcgi-mono-server4 || true
pkill -x nginx || true
while pgrep -f fastcgi-mono-server4 >/dev/null || pgrep -x nginx >/dev/null; do sleep 0.2; done
nohup fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:$FCGI_PORT > log/fastcgi.log 2>&1 &
sed "s|@PORT@|$PORT|; s|@FCGI_PORT@|$FCGI_PORT|; s|@ROOT@|$PWD|g" nginx.conf > log/nginx.conf
nginx -c "$PWD/log/nginx.conf"
URL=http://127.0.0.1:$PORT/ResponseUPIRazorPay.aspx
# The first request compiles the page; wait until it answers.
for i in $(seq 60); do curl -sf -o /dev/null "$URL" && break; sleep 1; done
echo "$URL"
