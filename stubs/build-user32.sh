#!/bin/bash
# Builds the stand-in for Windows' user32.dll: stubs/libuser32.so from stubs/user32.c.
# Mono resolves [DllImport("user32.dll")] to libuser32.so when stubs/ is on LD_LIBRARY_PATH.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libuser32.so user32.c
