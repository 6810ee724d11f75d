#!/usr/bin/env bash
# Builds the solution, runs the xunit tests and the examples under Mono and prints
# "N passed, N failed". Needs PostgreSQL on localhost:5432, user postgres with password postgres.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build EprdEdit.sln -nologo -v q >/dev/null || { dotnet build EprdEdit.sln -nologo -v q; exit 1; }
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
out=$(mktemp)
(cd tests/bin/Debug/net48 && mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Tests.dll -noshadow) | tee "$out"
rc=${PIPESTATUS[0]}
mono examples/bin/Debug/net48/Examples.exe || rc=1
summary=$(grep "Tests  Total:" "$out" | tail -1)
[ -n "$summary" ] || { echo "0 passed, 1 failed"; exit 1; }
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+), Failed: ([0-9]+).*/\1 \2/' | awk '{print $1 + $2}')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
echo "$((total - failed - skipped)) passed, ${failed:-1} failed"
exit $rc
