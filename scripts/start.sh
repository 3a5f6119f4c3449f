#!/bin/bash
# Starts the app on http://127.0.0.1:8080: MariaDB (the database made from db/schema.sql when absent),
# the mail server on 127.0.0.1:2525 (each mail printed to .run/mail.log), the Mono FastCGI host and nginx.
set -e
cd "$(dirname "$0")/.."
root=$(pwd)
mkdir -p .run
for pidfile in .run/mail.pid .run/mono.pid .run/nginx.pid; do
    [ -f $pidfile ] && kill "$(cat $pidfile)" 2>/dev/null || true
done
sleep 1
service mariadb start >/dev/null
if ! mysql -e "USE helpdesk" 2>/dev/null; then
    mysql -e "CREATE DATABASE helpdesk; CREATE USER IF NOT EXISTS 'helpdesk'@'127.0.0.1' IDENTIFIED BY 'helpdesk';
        GRANT ALL ON helpdesk.* TO 'helpdesk'@'127.0.0.1';"
    mysql helpdesk < db/schema.sql
fi
setsid /usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:2525 >> .run/mail.log 2>&1 < /dev/null &
echo $! > .run/mail.pid
setsid fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 > .run/mono.log 2>&1 < /dev/null &
echo $! > .run/mono.pid
nginx -p "$root/" -c conf/nginx.conf
# the first request compiles the views
for i in $(seq 120); do
    curl -sf -o /dev/null http://127.0.0.1:8080/Home/Login && echo "started on http://127.0.0.1:8080" && exit 0
    sleep 1
done
echo "the app did not answer; see .run/mono.log" >&2
exit 1
