#!/bin/sh
# Builds the C stand-ins of the Windows DLLs that JaltaRia calls - hid.dll,
# setupapi.dll, kernel32.dll - and the simulated sensor hub they share (libsensorhub.so) into
# the folder given as the first argument (default: ./out/jaltaria). JaltaRia/JaltaRia.csproj
# runs it (off Windows) before it builds, and copies ./out/jaltaria beside the assemblies of every
# project that references it.
# Needs gcc and Debian's libjansson-dev.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-"$here/out/jaltaria"}
mkdir -p "$out"
cc="gcc -shared -fPIC -O2 -Wall -fvisibility=hidden"
$cc -o "$out/libsensorhub.so" "$here/sensorhub.c" "$here/host.c" -ljansson
for dll in hid setupapi kernel32
do
    $cc -o "$out/$dll.dll" "$here/$dll.c" "$here/host.c" -L"$out" -lsensorhub -ljansson -Wl,-rpath,'$ORIGIN'
done
