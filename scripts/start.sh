#!/usr/bin/env bash
# The README's start command: installs what is missing, brings up the stand-in store, builds, and
# runs the wizard with Mono on the current display ($DISPLAY).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
bash stubs/store/start.sh >/dev/null
dotnet build src -c Release -nologo -v q
MONO_IOMAP=all exec mono src/bin/Release/net48/HushSetup.exe
