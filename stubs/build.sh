#!/bin/sh
# Builds the stand-ins for the Windows pieces Mono lacks into stubs/out/: libwin32stub.so (Windows
# system DLL functions), libipblocking.so (ipblocking.dll) and mono-config = /etc/mono/config with
# dllmaps sending those DLL names to them (appended last, after Mono's own kernel32 map).
# Rebuild after Mono or /etc/mono/config changes, since mono-config embeds a copy.
set -e
S=$(cd "$(dirname "$0")" && pwd)
O="$S/out"
mkdir -p "$O"
CFLAGS="-shared -fPIC -O2 -Wall -fvisibility=hidden -Wl,-Bsymbolic"
gcc $CFLAGS -o "$O/libwin32stub.so" "$S/win32/win32.c"
gcc $CFLAGS -pthread -o "$O/libipblocking.so" "$S/ipblocking/ipblocking.c"
sh "$S/managed/build.sh"
{
    sed '/<\/configuration>/d' /etc/mono/config
    for d in advapi32 kernel32 iphlpapi user32 dbghelp wtsapi32 secur32 netapi32 winhttp wintrust; do
        echo "	<dllmap dll=\"i:$d.dll\" target=\"$O/libwin32stub.so\"/>"
    done
    echo "	<dllmap dll=\"i:ipblocking.dll\" target=\"$O/libipblocking.so\"/>"
    echo '</configuration>'
} > "$O/mono-config"
