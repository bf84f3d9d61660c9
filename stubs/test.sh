#!/bin/sh
# Builds and runs the tests with the stand-ins they need (setup.sh), under Xvfb.
set -e
cd "$(dirname "$0")/.."
stubs/setup.sh
export LD_PRELOAD=/usr/local/lib/fennera-ptyserial.so
exec xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/MelraTia.Tests "$@"
