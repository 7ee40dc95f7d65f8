#!/usr/bin/env bash
# Builds everything into out/ and runs all the tests under Mono, as root. The whole run is inside
# the scanner's namespace of the test network (stubs/testnet.sh), where SearchPrinters may sweep.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v quiet
gcc -shared -fPIC -O2 -o out/libwinspool.drv.so stubs/winspool.c
gcc -O2 -o out/snmpagent stubs/snmpagent.c

registry=$(mktemp -d)
trap 'bash stubs/testnet.sh down; rm -rf "$registry"' EXIT
bash stubs/testnet.sh up
export MONO_IOMAP=all MONO_REGISTRY_PATH=$registry
ip netns exec calrofen-scan xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" out/Tests.dll -parallel none -noshadow
