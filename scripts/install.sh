#!/usr/bin/env bash
# Installs what the build, the tests and the start need, where it is missing.
set -euo pipefail
cd "$(dirname "$0")/.."

packages=()
command -v mono >/dev/null || packages+=(mono-complete)
[ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/libgdiplus.so.0 ] || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || packages+=(libgdiplus)
[ -x /usr/sbin/cupsd ] || packages+=(cups)
[ -d /usr/share/ppd/cups-pdf ] || packages+=(printer-driver-cups-pdf)
if [ ${#packages[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${packages[@]}" >/dev/null
fi
bash scripts/printers.sh
