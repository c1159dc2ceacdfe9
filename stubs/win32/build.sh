#!/bin/sh
# Builds the Win32 stand-in (win32.c) as the three libraries Mono looks up for wininet.dll,
# kernel32.dll and user32.dll; point LD_LIBRARY_PATH at this folder.
cd "$(dirname "$0")" && for lib in wininet kernel32 user32; do gcc -shared -fPIC -O2 -Wall -o "lib$lib.so" win32.c || exit 1; done
