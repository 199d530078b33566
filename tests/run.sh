#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono; prints "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Security.slnx -c Release -nologo -v q
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
out=$(mktemp)
set +e
mono "$runner" tests/bin/Release/net48/Tests.dll -noshadow -parallel none "$@" 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$out" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
rm -f "$out"
echo "$((total - failed - skipped)) passed, ${failed:-0} failed, ${skipped:-0} skipped"
[ "$rc" -eq 0 ] && [ "${total:-0}" -gt 0 ]
