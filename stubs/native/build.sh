#!/bin/sh
# Builds the C stand-ins for Windows DLLs into bin/: each folder <name>/ gives lib<name>.so, the
# name DllImport("<name>.dll") looks for beside Business.dll on Mono.
set -e
cd "$(dirname "$0")"
mkdir -p bin
for dir in */; do
    name=${dir%/}
    [ "$name" = bin ] && continue
    gcc -shared -fPIC -O2 -Wall -o "bin/lib$name.so" "$name"/*.c
done
