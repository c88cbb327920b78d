# Shared steps of scripts/test and scripts/start (sourced): install, build, MariaDB, stand-ins.
set -euo pipefail
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RUN=$ROOT/.run
mkdir -p "$RUN"
SOCK=$RUN/mysql.sock

install_packages() {
  local missing=()
  command -v mono >/dev/null || missing+=(mono-complete)
  command -v fastcgi-mono-server4 >/dev/null || missing+=(mono-fastcgi-server4)
  command -v nginx >/dev/null || missing+=(nginx-light)
  command -v mariadbd >/dev/null || missing+=(mariadb-server)
  command -v curl >/dev/null || missing+=(curl)
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
  fi
}

build() {
  dotnet build "$ROOT/Platform.csproj" -nologo -v q
  dotnet build "$ROOT/stubs/StandIn/StandIn.csproj" -nologo -v q -o "$RUN/standin"
}

start_db() {
  if ! mariadb-admin --socket="$SOCK" -uroot ping >/dev/null 2>&1; then
    if [ ! -d "$RUN/mysql" ]; then
      mariadb-install-db --no-defaults --user=root --datadir="$RUN/mysql" --auth-root-authentication-method=socket --skip-test-db >/dev/null
    fi
    mariadbd --no-defaults --user=root --datadir="$RUN/mysql" --socket="$SOCK" --pid-file="$RUN/mysql.pid" \
      --port=3306 --bind-address=127.0.0.1 --log-error="$RUN/mysql.log" >/dev/null 2>&1 &
    for _ in $(seq 60); do mariadb-admin --socket="$SOCK" -uroot ping >/dev/null 2>&1 && break; sleep 1; done
  fi
  mariadb --socket="$SOCK" -uroot < "$ROOT/db/schema.sql"
}

start_standin() {
  if ! curl -s -o /dev/null http://127.0.0.1:8800/; then
    dotnet "$RUN/standin/StandIn.dll" "$ROOT" 8800 > "$RUN/standin.log" 2>&1 &
    echo $! > "$RUN/standin.pid"
    for _ in $(seq 30); do curl -s -o /dev/null http://127.0.0.1:8800/ && break; sleep 0.5; done
  fi
}
