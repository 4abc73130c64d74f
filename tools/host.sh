#!/usr/bin/env bash
# Starts the host stand-in (bin/LanrivoHost.exe) on the 32-bit runtime, under Xvfb when there is no display.
# Arguments go to the host: [--db FILE] [SCRIPT]; without a script it reads commands from standard input.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/tools/setup-runtime.sh"
dotnet build "$root/tests/Lanrivo.Tests.csproj" -nologo -v q -clp:ErrorsOnly >/dev/null
args=()
for a in "$@"; do [ -f "$a" ] && a=$(realpath "$a"); args+=("$a"); done
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:$((90 + RANDOM % 100))
  Xvfb "$DISPLAY" -screen 0 1024x768x24 >/dev/null 2>&1 &
  trap "kill $! 2>/dev/null" EXIT
  sleep 1
fi
cd "$root/bin" && "$root/tools/mono32" LanrivoHost.exe "${args[@]}"
