#!/usr/bin/env bash
# Installs the ODBC host that the tests and the example use: Debian's unixODBC
# and SQLite ODBC driver, registered under the name OdbcHelper writes.
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s unixodbc odbcinst libsqliteodbc >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y unixodbc odbcinst libsqliteodbc
fi
if ! odbcinst -q -d -n "SQLite3 ODBC Driver" >/dev/null 2>&1; then
    odbcinst -i -d -f odbcinst.ini
fi
