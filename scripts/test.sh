#!/usr/bin/env bash
# Builds, publishes the tests and the app for win-x64 into one folder and runs the tests
# under Wine and Xvfb; ends with "N passed, N failed" and fails when a test does.
set -uo pipefail
. "$(dirname "$0")/env.sh"
bash "$ROOT/scripts/setup.sh" || exit 1
rm -rf "$OUT"
dotnet publish "$ROOT/tests" -c Release -r win-x64 --self-contained -o "$OUT" -v q -nologo || exit 1
publish_app || exit 1
ensure_display
wineserver -p >/dev/null 2>&1
log=$(mktemp)
# Into a file, not a pipe: Wine's own background processes would hold a pipe open.
wine "$OUT/TelviRio.Tests.exe" -parallel none >"$log" 2>&1
cat "$log"
wineserver -k >/dev/null 2>&1
sum=$(grep -a -E "Total: [0-9]+" "$log" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$sum")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$sum")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$sum")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$sum")
rm -f "$log"
if [ -z "$sum" ]; then echo "0 passed, 1 failed"; exit 1; fi
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$total" -gt 0 ]
