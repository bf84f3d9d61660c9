#!/bin/sh
# Stand-in for the Windows print spooler and its printers: starts CUPS (when it is not running)
# with the keep backend and two queues, each keeping its jobs under /var/spool/fennera/QUEUE:
#   Office_A4    an A4 PDF printer, the default queue (DRIVER printing: the page as a PDF)
#   Receipt_Raw  a raw queue (the "spooler" transport: exactly the printer-language bytes)
set -e
install -m 0700 "$(dirname "$0")/keep" /usr/lib/cups/backend/keep
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r >/dev/null 2>&1; do sleep 0.2; done
lpadmin -p Office_A4 -E -v keep:/var/spool/fennera/Office_A4 -m lsb/usr/cupsfilters/Generic-PDF_Printer-PDF.ppd -o PageSize=A4
lpadmin -p Receipt_Raw -E -v keep:/var/spool/fennera/Receipt_Raw -m raw
lpadmin -d Office_A4
