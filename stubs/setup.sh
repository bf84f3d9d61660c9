#!/bin/sh
# Sets up the stand-ins the program and its tests talk to on this machine (run as root):
# - the Windows print spooler: CUPS, started when it is not running, with the keep backend
#   (printers/keep) and two queues keeping their jobs under /var/spool/fennera/QUEUE:
#     Office_A4    the default queue, for DRIVER printing: keeps each page as the PDF it was sent
#     Receipt_Raw  a raw queue (the "spooler" transport: exactly the printer-language bytes)
# - a serial printer's port: the pty shim (serial/ptyserial.c) that lets a socat pty pair stand
#   in for a serial port, built to /usr/local/lib/fennera-ptyserial.so for LD_PRELOAD.
# - Windows' naming of a program's processes: Mono names another process after its runtime's file,
#   so the program runs on a copy of the runtime named MelraTia (/usr/local/lib/fennera/MelraTia),
#   and every copy it starts runs on that too.
# - the update host's name and certificate: updates.example is this machine, and its self-signed
#   certificate (/etc/fennera-updates) is trusted by the system and so by Mono.
set -e
here=$(cd "$(dirname "$0")" && pwd)
install -m 0700 "$here/printers/keep" /usr/lib/cups/backend/keep
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r >/dev/null 2>&1; do sleep 0.2; done
lpadmin -p Office_A4 -E -v keep:/var/spool/fennera/Office_A4 -m raw 2>/dev/null
lpadmin -p Receipt_Raw -E -v keep:/var/spool/fennera/Receipt_Raw -m raw 2>/dev/null
lpadmin -d Office_A4
gcc -shared -fPIC -O2 -o /usr/local/lib/fennera-ptyserial.so "$here/serial/ptyserial.c" -ldl
install -D -m 0755 /usr/bin/mono-sgen /usr/local/lib/fennera/MelraTia
grep -q ' updates.example' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
if [ ! -f /etc/fennera-updates/cert.pem ]; then
  mkdir -p /etc/fennera-updates
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=updates.example -addext subjectAltName=DNS:updates.example \
    -keyout /etc/fennera-updates/key.pem -out /etc/fennera-updates/cert.pem 2>/dev/null
  cp /etc/fennera-updates/cert.pem /usr/local/share/ca-certificates/fennera-updates.crt
  update-ca-certificates >/dev/null 2>&1
fi
