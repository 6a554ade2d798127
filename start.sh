#!/usr/bin/env bash
# Starts the backend here in the foreground (Ctrl+C stops it through OnStop), with the sensors of
# stubs/hwmon and the stand-in display. Build first with ./test.sh.
set -euo pipefail
top="$(cd "$(dirname "$0")" && pwd)"
cd "$top/Serv.HWMonitor/bin/Release/net48"
export MONO_IOMAP=all LD_LIBRARY_PATH="$top/stubs/hidapi/bin" HWMON_ROOT="${HWMON_ROOT:-$top/stubs/hwmon}"
export HIDSTUB_FIRMWARE="${HIDSTUB_FIRMWARE:-$top/stubs/hidapi/bin/firmware}"
exec mono-service --debug -l:"$top/stubs/hidapi/bin/service.lock" Serv.HWMonitor.exe
