#!/usr/bin/env bash
# STAND-IN helper, not part of the product: starts a real MySQL-compatible server (MariaDB, from
# Debian's packages) on 127.0.0.1 only, for the program's database jobs against the cloud
# stand-in. It makes one database and one user for the site and prints the values to give the
# project's MySQL connection (host, port, user, password, database). Run as root.
#   stubs/db/start-db.sh [PORT] [DATA_DIR]     (defaults: 3306, the port the database dialog uses;
#                                             /var/lib/galsatra-db)
# Environment: GALSATRA_DB_USER (default galsatra), GALSATRA_DB_NAME (default galsatra_site),
# GALSATRA_DB_PASSWORD (default: random).
set -euo pipefail
PORT="${1:-3306}"
DATA="${2:-/var/lib/galsatra-db}"
DB_USER="${GALSATRA_DB_USER:-galsatra}"
DB_NAME="${GALSATRA_DB_NAME:-galsatra_site}"
PASS="${GALSATRA_DB_PASSWORD:-$(head -c 12 /dev/urandom | od -An -tx1 | tr -d ' \n')}"
RUN=/run/galsatra-db
SOCK="$RUN/mysqld.sock"

if ! command -v mariadbd >/dev/null 2>&1; then
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server >/dev/null
fi
mkdir -p "$RUN" "$DATA"
chown mysql:mysql "$RUN" "$DATA"
if [ ! -d "$DATA/mysql" ]; then
  mariadb-install-db --user=mysql --datadir="$DATA" --auth-root-authentication-method=socket >/dev/null 2>&1
fi
OLD="$(cat "$RUN/pid" 2>/dev/null || true)"
if [ -n "$OLD" ] && kill -0 "$OLD" 2>/dev/null; then
  kill "$OLD" || true
  for _ in $(seq 1 30); do kill -0 "$OLD" 2>/dev/null || break; sleep 1; done
fi
nohup mariadbd --user=mysql --datadir="$DATA" --bind-address=127.0.0.1 --port="$PORT" \
  --socket="$SOCK" --pid-file="$RUN/pid" --skip-name-resolve >"$RUN/mariadb.log" 2>&1 &
for _ in $(seq 1 30); do mariadb-admin -S "$SOCK" -u root ping >/dev/null 2>&1 && break; sleep 1; done
mariadb-admin -S "$SOCK" -u root ping >/dev/null 2>&1 || { echo "MariaDB did not start, see $RUN/mariadb.log" >&2; exit 1; }
mariadb -S "$SOCK" -u root <<SQL
CREATE DATABASE IF NOT EXISTS \`$DB_NAME\`;
CREATE USER IF NOT EXISTS '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$PASS';
ALTER USER '$DB_USER'@'127.0.0.1' IDENTIFIED BY '$PASS';
GRANT ALL PRIVILEGES ON \`$DB_NAME\`.* TO '$DB_USER'@'127.0.0.1';
FLUSH PRIVILEGES;
SQL
echo "MySQL stand-in on 127.0.0.1:$PORT  user=$DB_USER  password=$PASS  database=$DB_NAME"
