#!/usr/bin/env bash
# Installs what building, testing and running HushSetup need and this machine lacks: Debian's Mono,
# Xvfb and a window manager (it answers the wizard's minimize), 7-Zip, FFmpeg, fonts, the tools
# the stand-in store uses, and PowerShell as a dotnet tool in .tools/.
set -euo pipefail
cd "$(dirname "$0")/.."
packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil
  libmono-system-net-http4.0-cil ca-certificates-mono xvfb xauth openbox 7zip ffmpeg fonts-dejavu-core
  openssl curl python3"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $packages
fi
[ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
