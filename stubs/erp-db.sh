#!/bin/sh
# Stand-in for the Epicor SQL Server: MariaDB in MSSQL mode on 127.0.0.1:3306, holding database Ice (ice.sql).
set -e
cd "$(dirname "$0")"
if ! mariadb-admin ping >/dev/null 2>&1; then
    [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql >/dev/null
    mkdir -p /run/mysqld && chown mysql /run/mysqld
    mariadbd --user=mysql --sql-mode=MSSQL --bind-address=127.0.0.1 --port=3306 >/tmp/erp-db.log 2>&1 &
    for i in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb < ice.sql
