#!/usr/bin/env bash
# Installs and starts MariaDB when needed, then creates the CBU database (default cbu), its user and tables.
set -euo pipefail
db=${1:-cbu}
if ! command -v mariadbd >/dev/null && ! command -v mysqld >/dev/null; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server
fi
mariadb -e 'SELECT 1' >/dev/null 2>&1 || service mariadb start
mariadb <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\`;
CREATE USER IF NOT EXISTS 'atomhopper'@'localhost' IDENTIFIED BY 'atomhopper';
GRANT ALL ON \`$db\`.* TO 'atomhopper'@'localhost';
SQL
mariadb "$db" < "$(dirname "$0")/atomhopper.sql"
