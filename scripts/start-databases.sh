#!/usr/bin/env bash
# Installs (when missing) and starts the PostgreSQL and MariaDB servers that the tests and the
# example use, then creates the login "dbfx" (password "dbfx") and the database "dbfx" on both.
# Run as root. Running it again on the same machine is harmless.
set -euo pipefail

if ! dpkg -s postgresql mariadb-server >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql mariadb-server
fi

# PostgreSQL: the newest installed version's "main" cluster on port 5432.
pg_version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
if ! pg_lsclusters -h | awk -v v="$pg_version" '$1 == v && $2 == "main"' | grep -q .; then
  pg_createcluster "$pg_version" main --port 5432
fi
if ! pg_lsclusters -h | awk -v v="$pg_version" '$1 == v && $2 == "main" {print $4}' | grep -q online; then
  pg_ctlcluster "$pg_version" main start
fi
pg() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tAc "$1"; }
pg "SELECT 1 FROM pg_roles WHERE rolname = 'dbfx'" | grep -q 1 || pg "CREATE ROLE dbfx LOGIN PASSWORD 'dbfx'"
pg "SELECT 1 FROM pg_database WHERE datname = 'dbfx'" | grep -q 1 || pg "CREATE DATABASE dbfx OWNER dbfx"

# MariaDB: nothing starts services on these machines, so mysqld_safe runs it in the background.
if ! mariadb-admin ping >/dev/null 2>&1; then
  install -d -o mysql -g mysql /run/mysqld
  nohup mysqld_safe --user=mysql >/dev/null 2>&1 &
  for _ in $(seq 1 60); do
    mariadb-admin ping >/dev/null 2>&1 && break
    sleep 1
  done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS dbfx;
  CREATE USER IF NOT EXISTS 'dbfx'@'%' IDENTIFIED BY 'dbfx';
  GRANT ALL PRIVILEGES ON dbfx.* TO 'dbfx'@'%';"

echo "PostgreSQL and MariaDB are running (login dbfx, database dbfx)."
