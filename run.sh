#!/usr/bin/env bash
# Installs what is missing, starts MariaDB and the SQL Server stand-in, loads the schemas, builds,
# then runs the tests (bash run.sh test) or the program (bash run.sh).
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-data4.0-cil libgdiplus mariadb-server xvfb xauth"
if ! dpkg -s $packages > /dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi

if ! mysqladmin ping > /dev/null 2>&1; then
    service mariadb start
fi

# The program's databases (src/config.json) and the tests' (tests/config.json).
mysql -e "CREATE USER IF NOT EXISTS 'pooling'@'%' IDENTIFIED BY 'pooling'"
for pair in pooling:mysql scada:sqlserver pooling_test:mysql scada_test:sqlserver; do
    db=${pair%%:*}
    mysql -e "CREATE DATABASE IF NOT EXISTS $db; GRANT ALL ON $db.* TO 'pooling'@'%'"
    if [ -z "$(mysql -N -e 'SHOW TABLES' "$db")" ]; then
        mysql "$db" < "src/Sql/${pair#*:}.sql"
    fi
done

# Logger writes ScadaLog.txt to the desktop folder.
mkdir -p "${XDG_DESKTOP_DIR:-$HOME/Desktop}"

dotnet build src
dotnet build stubs/SqlServerStandIn

# The SQL Server stand-in (stubs/SqlServerStandIn) on 127.0.0.1,1433, in front of MariaDB.
listening() { (exec 3<> /dev/tcp/127.0.0.1/1433) 2> /dev/null; }
if ! listening; then
    nohup mono stubs/SqlServerStandIn/bin/Debug/net48/SqlServerStandIn.exe > stubs/SqlServerStandIn/bin/stand-in.log 2>&1 &
    for i in $(seq 30); do listening && break; sleep 1; done
fi

# Windows Forms needs an X display: a virtual one when there is none.
display() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi; }
if [ "${1:-}" = "test" ]; then
    display dotnet test tests
else
    cd src/bin/Debug/net48
    display mono DataPoolingService.exe
fi
