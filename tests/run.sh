#!/usr/bin/env bash
# Builds everything and runs every test project; prints "tests: N passed, M failed".
# Starts the SQL Server stand-in (stubs/SqlServer) on 127.0.0.1:$SQL_PORT for the tests and stops it afterwards.
set -uo pipefail
cd "$(dirname "$0")/.."
export SQL_PORT=${SQL_PORT:-14330} MONO_IOMAP=all LC_ALL=C.UTF-8 # UTF-8 where the machine sets no locale
RUNNER=$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
dotnet build pos.sln -v q -nologo || exit 1
mkdir -p "$HOME/Desktop" # where Mono's file dialogs start on a new machine; a path typed there is refused when it is missing

pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null; done; }
trap cleanup EXIT
if grep -q SqlServerStandIn pos.sln; then
  data=$(mktemp -d)
  dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll --port "$SQL_PORT" --data "$data" \
    --user sa --password Sa12345 --schema 002_DraveLio/sql/schema.sql > "$data/standin.log" 2>&1 &
  pids+=($!)
  for i in $(seq 1 50); do (echo > /dev/tcp/127.0.0.1/$SQL_PORT) 2>/dev/null && break; sleep 0.2; done
fi

# MariaDB for 002's MySQL import sources (FormImport, FormImportBH297): 127.0.0.1:3306, user root with the forms' fixed password
if command -v mariadbd >/dev/null && ! (echo > /dev/tcp/127.0.0.1/3306) 2>/dev/null; then
  my=$(mktemp -d)
  mariadb-install-db --user=root --datadir="$my/data" > "$my/install.log" 2>&1
  mariadbd --user=root --datadir="$my/data" --socket="$my/sock" --port=3306 --bind-address=127.0.0.1 --skip-name-resolve \
    > "$my/mariadb.log" 2>&1 &
  pids+=($!)
  for i in $(seq 1 50); do mariadb-admin --socket="$my/sock" -uroot ping >/dev/null 2>&1 && break; sleep 0.2; done
  mariadb --socket="$my/sock" -uroot -e "CREATE USER root@'127.0.0.1' IDENTIFIED BY 'YOUR_MYSQL_PASSWORD'; GRANT ALL ON *.* TO root@'127.0.0.1';"
fi

# The PDF printer "PDF" (CUPS + cups-pdf): each print job becomes a PDF in ~/PDF
if command -v cupsd >/dev/null; then
  # lpstat -r exits 0 either way: read what it says
  lpstat -r 2>/dev/null | grep -q 'scheduler is running' || cupsd
  for i in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q 'scheduler is running' && break; sleep 0.2; done
  lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
fi

# SMTP sink for the mail tests: MailDev (npm) on 127.0.0.1:1025, its web API on :1080
MAILDEV=${MAILDEV:-/tmp/maildev}
[ -x "$MAILDEV/node_modules/.bin/maildev" ] || npm install --no-save --no-audit --no-fund --prefix "$MAILDEV" maildev@3.0.0 >/dev/null 2>&1
"$MAILDEV/node_modules/.bin/maildev" --ip 127.0.0.1 -s 1025 -w 1080 --mail-directory "$(mktemp -d)" > /dev/null 2>&1 &
pids+=($!)
for i in $(seq 1 50); do (echo > /dev/tcp/127.0.0.1/1025) 2>/dev/null && break; sleep 0.2; done

passed=0; failed=0; log=$(mktemp)
# One xunit console run of a net48 test dll, counted into passed/failed
run_net48() {
  LD_PRELOAD=$PWD/002_DraveLio/bin/Debug/net48/libptymodem.so timeout 1200 xvfb-run -a -s "-screen 0 1280x1024x24 -screen 1 1024x768x24 +xinerama" \
    mono "$RUNNER" "$@" -noshadow -verbose 2>&1 | tee "$log"
  grep -q "TEST EXECUTION SUMMARY" "$log" || echo "$1 did not finish; last started: $(grep STARTING "$log" | tail -1)"
  s=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$log" | tail -1)
  t=$(sed -E 's/Total: ([0-9]+).*/\1/' <<< "${s:-Total: 0}"); e=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<< "${s:-Errors: 0}")
  f=$(sed -E 's/.*Failed: ([0-9]+)/\1/' <<< "${s:-Failed: 0}")
  [ "$t" = 0 ] && t=1 e=1
  passed=$((passed + t - f - e)); failed=$((failed + f + e))
}
for proj in $(grep -oE 'tests\\[^"]+\.Tests\.csproj' pos.sln | tr '\\' /); do
  name=$(basename "$proj" .csproj)
  dll="$(dirname "$proj")/bin/Debug/net48/$name.dll"
  if grep -q '<TargetFramework>net48<' "$proj"; then
    run_net48 "$dll"
  else
    dotnet test "$proj" --no-build -v q -nologo 2>&1 | tee "$log"
    p=$(grep -oE 'Passed: +[0-9]+' "$log" | tail -1 | tr -cd '0-9'); f=$(grep -oE 'Failed: +[0-9]+' "$log" | tail -1 | tr -cd '0-9')
    [ -z "$p" ] && f=$((${f:-0} + 1))
    passed=$((passed + ${p:-0})); failed=$((failed + ${f:-0}))
  fi
done
echo "tests: $passed passed, $failed failed"
[ "$failed" = 0 ]
