#!/bin/sh
# Builds the managed stand-ins for framework parts Mono leaves unimplemented into stubs/out/managed/
# (give that folder as MONO_PATH): System.Management.dll, delay-signed with the public key of Mono's
# own System.Management so it has the framework assembly's identity.
set -e
S=$(cd "$(dirname "$0")" && pwd)
O="$S/../out/managed"
mkdir -p "$O"
sn -q -e /usr/lib/mono/gac/System.Management/4.0.0.0__b03f5f7f11d50a3a/System.Management.dll "$O/framework-key.pub"
rm -rf "$S/obj" "$S/bin"
dotnet build "$S/System.Management.csproj" -nologo -v q -c Release -p:KeyFile="$O/framework-key.pub" -o "$O"
rm -rf "$S/obj" "$S/bin"
