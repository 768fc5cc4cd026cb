#!/usr/bin/env bash
# Builds the TWAIN stand-ins into the folder given (the scanner host's output folder), where the host looks for them:
# twaindsm.dll (the data source manager and its scanners) and libkernel32.dll.so / libuser32.dll.so (the Windows calls).
set -euo pipefail
out=${1:?usage: build.sh <output directory>}
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/twaindsm.dll" "$here/twaindsm.c"
gcc -shared -fPIC -O2 -Wall -o "$out/libkernel32.dll.so" "$here/kernel32.c" -ldl
gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.dll.so" "$here/user32.c"
