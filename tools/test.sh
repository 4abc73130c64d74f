#!/usr/bin/env bash
# Builds Lanrivo.dll, the stand-ins, the example and the tests, and runs the tests on the 32-bit runtime
# under Xvfb. Prints the runner's summary and a "N passed, N failed" line.
set -uo pipefail
cd "$(dirname "$0")/.."
bash tools/setup-runtime.sh || exit 1
dotnet build tests/Lanrivo.Tests.csproj -nologo -v q -clp:ErrorsOnly || exit 1
display=:$((90 + RANDOM % 100))
Xvfb "$display" -screen 0 1024x768x24 >/dev/null 2>&1 &
xvfb=$!
trap 'kill $xvfb 2>/dev/null' EXIT
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.x86.exe
DISPLAY=$display tools/mono32 "$runner" bin/Lanrivo.Tests.dll -noshadow -parallel none "$@" | tee /tmp/lanrivo-tests.log
rc=${PIPESTATUS[0]}
summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" /tmp/lanrivo-tests.log | tail -1)
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$summary" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $rc
