#!/usr/bin/env bash
# Installs what is missing, starts MariaDB, creates the database, builds and runs every test:
# the hub's, the lane close/open and SLA tests (xunit), then the service's start and stop under
# mono-service, a start on a taken port, and its registration with installutil.
set -euo pipefail
cd "$(dirname "$0")"

if ! dpkg -s mono-complete mono-4.0-service mariadb-server > /dev/null 2>&1; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mono-4.0-service mariadb-server
fi
service mariadb start
mysql -e "CREATE DATABASE IF NOT EXISTS crims; CREATE USER IF NOT EXISTS 'crims'@'localhost' IDENTIFIED BY 'crims'; GRANT ALL ON crims.* TO 'crims'@'localhost';"
mysql crims < db/schema.sql

dotnet test tests/Server.Tests

cd src/Server/bin/Debug/net48
rm -rf logs
lock=$(mktemp -u)
mono-service --debug -l:"$lock" Server.exe &
service=$!
for i in $(seq 60); do
	grep -qs "Crims server running at http://+:8080/" logs/crims_server_*.txt && break
	sleep 1
done
# A second start finds the port taken: it fails, and the log says why.
rc=0
timeout 60 mono-service --debug -l:"$lock.2" Server.exe || rc=$?
kill -TERM "$service"
wait "$service" || true
grep -q "Crims server running at http://+:8080/" logs/crims_server_*.txt
grep -q "Crims server stopped." logs/crims_server_*.txt
[ "$rc" = 1 ]
grep -q "Failed to start Crims server. Error: System" logs/crims_server_*.txt
echo "service: started and stopped under mono-service, and a start on a taken port fails"

mono /usr/lib/mono/4.5/installutil.exe Server.exe > install.out
grep -q OnCommitted install.out
echo "service: installed by installutil"
