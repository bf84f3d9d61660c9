#!/bin/sh
# Builds and runs the tests with the stand-ins they need (setup.sh; the FenneRa server and the
# update host, which the tests start themselves; schtasks.exe on PATH) and the builds 2.4.0 and
# 2.6.0 of MelraTia.exe that the update and single-copy tests run beside this one, under Xvfb.
set -e
cd "$(dirname "$0")/.."
stubs/setup.sh
dotnet build stubs/server -nologo -v q
dotnet build stubs/updates -nologo -v q
for v in 2.4.0 2.6.0; do dotnet build src -nologo -v q -p:Version=$v -p:OutputPath=bin/$v/ -p:IntermediateOutputPath=obj/$v/; done
export PATH="$PWD/stubs/schtasks:$PATH"
export LD_PRELOAD=/usr/local/lib/fennera-ptyserial.so
exec xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/MelraTia.Tests "$@"
