#!/bin/sh
# Builds MelraTia.exe and starts it in place (--portable) with the stand-ins it needs here
# (setup.sh; schtasks.exe on PATH), on the runtime named MelraTia, under Xvfb when there is no
# display.
set -e
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
stubs/setup.sh
export LD_PRELOAD=/usr/local/lib/fennera-ptyserial.so PATH="$PWD/stubs/schtasks:$PATH"
run="/usr/local/lib/fennera/MelraTia src/bin/Debug/net48/MelraTia.exe --portable"
if [ -n "$DISPLAY" ]; then exec $run; fi
exec xvfb-run -a -s "-screen 0 1280x1024x24" $run
