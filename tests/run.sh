#!/usr/bin/env bash
# Builds everything and runs the tests. Starts the MariaDB server the tests use on 127.0.0.1
# (installs Debian's mariadb-server first when it is missing).
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mariadbd >/dev/null 2>&1 && ! command -v mysqld >/dev/null 2>&1; then
  (apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null) || echo "run.sh: could not install mariadb-server"
fi
if [ -d /etc/mysql/mariadb.conf.d ]; then
  # What the program's SQL needs of the server: non-strict mode (its INSERTs leave NOT NULL columns out), utf8mb4.
  cat > /etc/mysql/mariadb.conf.d/99-pelbevan.cnf <<'CNF'
[mysqld]
bind-address = 127.0.0.1
port = 3306
skip-name-resolve
character-set-server = utf8mb4
collation-server = utf8mb4_unicode_ci
sql_mode = NO_ENGINE_SUBSTITUTION
log_bin_trust_function_creators = 1
max_allowed_packet = 256M
CNF
fi
if command -v mariadb-admin >/dev/null 2>&1 && ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld 2>/dev/null || true
  (mysqld_safe >/tmp/mariadb.log 2>&1 &)
  for _ in $(seq 1 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
if command -v mariadb >/dev/null 2>&1; then
  mariadb -e "CREATE USER IF NOT EXISTS 'pelbevan'@'127.0.0.1' IDENTIFIED BY 'pelbevan'; GRANT ALL ON *.* TO 'pelbevan'@'127.0.0.1' WITH GRANT OPTION; CREATE USER IF NOT EXISTS 'pelbevan'@'localhost' IDENTIFIED BY 'pelbevan'; GRANT ALL ON *.* TO 'pelbevan'@'localhost' WITH GRANT OPTION; FLUSH PRIVILEGES;" || true
fi
dotnet build Security.sln -nologo -v:q

# The tests reach MariaDB through the MySQL 8 front (stubs/MySql8Front) on 127.0.0.1:3307, which rewrites the MySQL 8
# forms of the program's SQL; it is stopped by its own process id when the tests end.
dotnet stubs/MySql8Front/bin/Debug/net10.0/MySql8Front.dll 127.0.0.1 3306 3307 >/tmp/mysql8front.log 2>&1 &
front=$!
trap 'kill "$front" 2>/dev/null || true' EXIT
for _ in $(seq 1 30); do (exec 3<>/dev/tcp/127.0.0.1/3307) 2>/dev/null && break; sleep 1; done
export SECURITY_TEST_DB="server=127.0.0.1;port=3307;user=pelbevan;password=pelbevan"

out=$(mktemp)
set +e
dotnet test tests/Security.Tests/Security.Tests.csproj --no-build -nologo 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
set -e
line=$(grep -E "Failed: +[0-9]+, Passed: +[0-9]+" "$out" | tail -1)
failed=$(echo "$line" | sed -E 's/.*Failed: +([0-9]+).*/\1/')
passed=$(echo "$line" | sed -E 's/.*Passed: +([0-9]+).*/\1/')
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$rc"
