#!/bin/sh
# Builds and runs the tests with the stand-ins they need (setup.sh, the FenneRa server's stand-in
# the tests start themselves), under Xvfb.
set -e
cd "$(dirname "$0")/.."
stubs/setup.sh
dotnet build stubs/server -nologo -v q
export LD_PRELOAD=/usr/local/lib/fennera-ptyserial.so
exec xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/MelraTia.Tests "$@"
