#!/usr/bin/env bash
# The README's test command: installs what is missing, starts a display (Xvfb with a window
# manager) and the stand-in store, runs the tests, and stops by process id what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
started=()
trap '[ ${#started[@]} -eq 0 ] || kill "${started[@]}" 2>/dev/null || true' EXIT
display=90
while [ -e /tmp/.X11-unix/X$display ] || [ -e /tmp/.X$display-lock ]; do display=$((display + 1)); done
Xvfb :$display -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
started+=($!)
for _ in $(seq 50); do [ -e /tmp/.X11-unix/X$display ] && break; sleep 0.1; done
export DISPLAY=:$display MONO_IOMAP=all PATH="$PWD/.tools:$PATH"
openbox >/dev/null 2>&1 &
started+=($!)
store=$(bash stubs/store/start.sh)
[ -z "$store" ] || started+=($store)
dotnet test tests/HushSetup.Tests
