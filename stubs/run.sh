#!/bin/bash
# Builds the program and the stand-ins in stubs/, then either starts the program (no argument)
# with the stand-in PIC linked as /dev/ttyUSB0, or runs the tests under Xvfb ("test").
set -e
cd "$(dirname "$0")/.."
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/modemlines.so stubs/modemlines.c -ldl
export LD_PRELOAD=$PWD/stubs/bin/modemlines.so
if [ "$1" = test ]; then
  exec xvfb-run -a dotnet test tests
fi
dotnet build src -o src/bin/app
mcs -out:stubs/bin/launcher.exe -r:System.Windows.Forms.dll stubs/DataReceivedPump.cs
python3 stubs/pic_bootloader.py /dev/ttyUSB0 &
trap 'kill $!' EXIT
until [ -L /dev/ttyUSB0 ]; do sleep 0.1; done
mono stubs/bin/launcher.exe src/bin/app/PicBootloaderUploader.exe
