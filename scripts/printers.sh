#!/usr/bin/env bash
# Starts CUPS unless it runs, and adds the cups-pdf printer "PDF" as the default unless present:
# the printers' stand-in. Printed pages land as PDF files in /root/PDF (cups-pdf's output folder).
set -euo pipefail
pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
if ! lpstat -p PDF >/dev/null 2>&1; then
  lpadmin -p PDF -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
fi
lpstat -d 2>/dev/null | grep -q "PDF" || lpadmin -d PDF
