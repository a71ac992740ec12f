#!/usr/bin/env bash
# Installs and starts what the tests need (PostgreSQL, the SQL Server stand-in with schema and
# seed, Chromium), builds the whole solution and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

bash stubs/SqlServer/start.sh
if ! command -v chromium >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq chromium >/dev/null
fi

dotnet build ZalvaZo.sln -v q -nologo
log=$(mktemp)
status=0
dotnet test ZalvaZo.sln --no-build -nologo 2>&1 | tee "$log" || status=$?
# One closing line for the whole run, summed over the test assemblies.
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\), Skipped: *\([0-9]*\).*/\1 \2 \3/p' "$log" \
  | awk '{ f += $1; p += $2; s += $3 } END { printf "tests: %d passed, %d failed, %d skipped\n", p, f, s }'
rm -f "$log"
exit $status
