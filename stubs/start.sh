#!/bin/sh
# Builds MelraTia.exe and starts it in place (--portable) with the stand-ins it needs here
# (setup.sh), under Xvfb when there is no display.
set -e
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
stubs/setup.sh
export LD_PRELOAD=/usr/local/lib/fennera-ptyserial.so
if [ -n "$DISPLAY" ]; then exec mono src/bin/Debug/net48/MelraTia.exe --portable; fi
exec xvfb-run -a -s "-screen 0 1280x1024x24" mono src/bin/Debug/net48/MelraTia.exe --portable
