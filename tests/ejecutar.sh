#!/usr/bin/env bash
# Builds the program and its tests and runs them under Mono (in Xvfb when there is no display),
# with the site stand-in started on this machine and a fresh temporary home (data folder, HKCU).
set -e
cd "$(dirname "$0")/.."
bash stubs/sitio.sh
dotnet build -v q -nologo tests/ObveVo.Tests.csproj
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export HOME=$(mktemp -d)
unset XDG_DATA_HOME
pantalla=""; [ -n "$DISPLAY" ] || pantalla="xvfb-run -a"
$pantalla mono "$runner" tests/bin/Debug/net48/ObveVo.Tests.dll -parallel none -noshadow "$@"
