#!/bin/sh
# Builds the C stand-ins of Windows DLLs (CfgMgr32.dll, advapi32.dll) into the folder given as
# the first argument (default: ./out), named as the code's DllImports name them.
# Needs gcc and Debian's libjansson-dev.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-"$here/out"}
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o "$out/CfgMgr32.dll" "$here/cfgmgr32.c" "$here/host.c" -ljansson
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o "$out/advapi32.dll" "$here/advapi32.c" "$here/host.c" -ljansson
