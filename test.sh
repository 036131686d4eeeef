#!/usr/bin/env bash
# Builds everything and runs all tests under Xvfb; the last line reads "N passed, N failed".
cd "$(dirname "$0")"
dotnet build TELBEZO.slnx || { echo "0 passed, 1 failed"; exit 1; }

pids=()
cleanup() { [ ${#pids[@]} -gt 0 ] && kill "${pids[@]}" 2>/dev/null; wait 2>/dev/null; }
trap cleanup EXIT

dfile=$(mktemp)
Xvfb -displayfd 3 -screen 0 1024x768x24 -nolisten tcp 3>"$dfile" >/dev/null 2>&1 &
pids+=($!)
for i in $(seq 50); do [ -s "$dfile" ] && break; sleep 0.1; done
export DISPLAY=:$(head -n1 "$dfile") MONO_WINFORMS_XIM_STYLE=disabled; rm -f "$dfile"

# The controller stand-in on loopback, for the tests that talk to a controller.
clog=$(mktemp)
mono stubs/Controller/bin/Debug/net48/Controller.exe >"$clog" 2>&1 &
pids+=($!)
for i in $(seq 100); do grep -q listening "$clog" && break; sleep 0.1; done
cat "$clog"

out=$(mktemp)
dotnet test TELBEZO.slnx --no-build -m:1 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$out" | awk '{s+=$2} END {print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$out" | awk '{s+=$2} END {print s+0}')
rm -f "$out"
[ "$rc" -ne 0 ] && [ "$failed" -eq 0 ] && failed=1
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
