#!/usr/bin/env bash
# Starts the site stand-in on this machine (stubs/sitio.sh), builds the program and opens it under
# Mono, in Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
bash stubs/sitio.sh
dotnet build -v q -nologo ObveVo.csproj
pantalla=""; [ -n "$DISPLAY" ] || pantalla="xvfb-run -a"
exec $pantalla mono bin/Debug/net48/ObveVo.exe
