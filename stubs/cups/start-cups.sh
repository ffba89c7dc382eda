#!/usr/bin/env bash
# Stand-in printer for EvleTra (015) and its tests: starts the CUPS scheduler (Debian's cups, cups-pdf, cups-client,
# installed beforehand) if it is not running, and creates the queue EvleTraPDF, a cups-pdf printer that writes each
# job as a PDF to /var/spool/cups-pdf/evletra (or $EVLETRA_PDF_DIR). Installs nothing.
set -euo pipefail
out="${EVLETRA_PDF_DIR:-/var/spool/cups-pdf/evletra}"
if ! lpstat -r >/dev/null 2>&1 || lpstat -r | grep -q "not running"; then
    cupsd
    for _ in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
# cups-pdf reads /etc/cups/cups-pdf-<instance>.conf for the queue whose device is cups-pdf:/<instance>.
mkdir -p "$out" && chmod 1777 "$out"
printf 'Out %s\nAnonDirName %s\nLabel 0\n' "$out" "$out" > /etc/cups/cups-pdf-evletra.conf
lpstat -p EvleTraPDF >/dev/null 2>&1 || lpadmin -p EvleTraPDF -E -v cups-pdf:/evletra -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
cupsenable EvleTraPDF && cupsaccept EvleTraPDF
lpstat -p EvleTraPDF
