#!/bin/sh
# Starts the MariaDB server that stands in for SQL Server Compact's .sdf files (see SqlCeConnection), for the tests
# and runs on this machine: a server of its own, with its data, socket, pid and log under one folder, bound to
# 127.0.0.1. Idempotent: when that server already runs, it is only checked.
#
#   start-mariadb.sh [folder] [port]      (defaults: /tmp/sqlce-mariadb, 3307)
#
# It prints, as its only output on stdout, the line to export SQLCE_MARIADB, so
#   eval "$(stubs/SqlServerCe/start-mariadb.sh)"
# sets it in the calling shell. The user it names, plugin (password plugin), has every privilege.
set -eu

BASE=${1:-/tmp/sqlce-mariadb}
PORT=${2:-3307}
DATA=$BASE/data
SOCKET=$BASE/mariadbd.sock
PIDFILE=$BASE/mariadbd.pid
LOG=$BASE/mariadbd.log
RUNAS=$(id -un)

for tool in mariadbd mariadb-install-db mariadb-admin mariadb; do
    command -v "$tool" >/dev/null 2>&1 || [ -x "/usr/sbin/$tool" ] || {
        echo "start-mariadb.sh: $tool not found (Debian: apt-get install mariadb-server)" >&2
        exit 1
    }
done
PATH=$PATH:/usr/sbin

ping_server() {
    mariadb-admin --no-defaults --socket="$SOCKET" --user=root ping >/dev/null 2>&1
}

mkdir -p "$BASE"

if [ ! -d "$DATA/mysql" ]; then
    echo "Creating the data directory $DATA" >&2
    mariadb-install-db --no-defaults --datadir="$DATA" --user="$RUNAS" \
        --auth-root-authentication-method=normal --skip-test-db >"$BASE/install.log" 2>&1 || {
        cat "$BASE/install.log" >&2
        exit 1
    }
fi

if ping_server; then
    echo "MariaDB already runs in $BASE" >&2
else
    echo "Starting MariaDB on 127.0.0.1:$PORT (log: $LOG)" >&2
    # NO_NULL_COLLATION_IDS: MySql.Data 6.9 fails reading the character sets of a MariaDB 10.10+ without it.
    setsid mariadbd --no-defaults --datadir="$DATA" --socket="$SOCKET" --pid-file="$PIDFILE" \
        --log-error="$LOG" --port="$PORT" --bind-address=127.0.0.1 --skip-name-resolve --user="$RUNAS" \
        --old-mode=NO_NULL_COLLATION_IDS --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
        </dev/null >/dev/null 2>&1 &
    tries=0
    until ping_server; do
        tries=$((tries + 1))
        if [ "$tries" -ge 60 ]; then
            echo "start-mariadb.sh: MariaDB did not answer within 30 s; see $LOG" >&2
            tail -n 20 "$LOG" >&2 || true
            exit 1
        fi
        sleep 0.5
    done
fi

# The user the tests connect as over TCP from 127.0.0.1.
mariadb --no-defaults --socket="$SOCKET" --user=root -e "
    CREATE USER IF NOT EXISTS 'plugin'@'127.0.0.1' IDENTIFIED BY 'plugin';
    CREATE USER IF NOT EXISTS 'plugin'@'localhost' IDENTIFIED BY 'plugin';
    GRANT ALL PRIVILEGES ON *.* TO 'plugin'@'127.0.0.1';
    GRANT ALL PRIVILEGES ON *.* TO 'plugin'@'localhost';"

echo "export SQLCE_MARIADB='Server=127.0.0.1;Port=$PORT;User Id=plugin;Password=plugin;CharSet=utf8mb4'"
