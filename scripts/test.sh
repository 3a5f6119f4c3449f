#!/bin/bash
# Installs what is missing, builds, starts the app on a freshly seeded database and runs the tests.
set -e
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
packages="mono-devel mono-fastcgi-server4 libmono-microsoft-web-infrastructure1.0-cil nginx-light mariadb-server python3-aiosmtpd chromium curl"
if ! dpkg -s $packages > /dev/null 2>&1; then
    apt-get update -qq
    apt-get install -y -qq $packages < /dev/null
fi
npm ci --no-audit --no-fund
(cd src && dotnet build -nologo -v q)
service mariadb start > /dev/null
mysql -e "DROP DATABASE IF EXISTS helpdesk"
rm -f .run/mail.log
bash scripts/start.sh
node --test tests/
