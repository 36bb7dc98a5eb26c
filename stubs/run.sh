#!/bin/bash
# Builds the pty shim, the device stand-in and the program. "bash stubs/run.sh test" then runs the
# tests; plain "bash stubs/run.sh" starts a socat pty pair, the DTU stand-in on one end and the
# program, whose port box takes the other end, /tmp/a600_pc.
set -e
cd "$(dirname "$0")/.."
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/ptyshim.so stubs/ptyshim.c -ldl
export LD_PRELOAD="$PWD/stubs/bin/ptyshim.so"
if [ "$1" = test ]; then
    exec dotnet test tests/A600_CAT1_04_debugger.Tests
fi
dotnet build -v q stubs/DtuStandIn
dotnet build -v q src/A600_CAT1_04_debugger
socat pty,raw,echo=0,link=/tmp/a600_pc pty,raw,echo=0,link=/tmp/a600_dtu &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
sleep 1
mono stubs/DtuStandIn/bin/Debug/net48/DtuStandIn.exe /tmp/a600_dtu /tmp/a600_dtu_image.bin &
echo "串口号: /tmp/a600_pc"
mono src/A600_CAT1_04_debugger/bin/Debug/net48/A600_CAT1_04_debugger.exe
