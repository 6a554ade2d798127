#!/usr/bin/env bash
# Builds everything (the device stand-in included) and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/hidapi/bin
gcc -Wall -shared -fPIC -o stubs/hidapi/bin/libhidapi-hidraw.so.0 stubs/hidapi/hidapi.c -lpthread
dotnet build HWMonitor.slnx -c Release
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/hidapi/bin" mono --debug "$runner" tests/bin/Release/net48/Tests.dll -parallel none "$@"
