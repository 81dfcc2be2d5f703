#!/bin/bash
# Starts the SQL Server stand-in: installs and starts MariaDB when missing, loads schema.sql,
# then builds and starts the TDS server in the background on 127.0.0.1 (port SQLSERVER_PORT, 1433).
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${SQLSERVER_PORT:-1433}
if ! command -v mariadbd-safe >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (mariadbd-safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
    for i in $(seq 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb < "$here/schema.sql"
dotnet build -c Release -o "$here/bin/server" "$here/SqlServer.csproj" >/dev/null
pkill -f "$here/bin/server/SqlServer.dll" || true
nohup dotnet "$here/bin/server/SqlServer.dll" 127.0.0.1 "$port" > "$here/bin/server.log" 2>&1 &
for i in $(seq 30); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && exit 0; sleep 1; done
echo "the SQL Server stand-in did not answer on port $port" >&2
exit 1
