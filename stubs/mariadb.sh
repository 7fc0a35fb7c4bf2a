#!/usr/bin/env bash
# Installs Debian's mariadb-server when missing, starts it, and loads the sample source database
# (stubs/sample.sql: obtalix_sample, user obtalix / obtalix, port 3306 on this machine).
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server > /dev/null
fi
service mariadb start > /dev/null
mariadb < sample.sql
echo "MariaDB sample source ready: obtalix_sample on localhost:3306"
