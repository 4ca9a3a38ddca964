#!/bin/bash
# Builds HaloBatch and its stand-ins, then runs the tests under Mono with Xvfb, inside a network
# namespace of their own (lo up, multicast on) so that no test traffic leaves this machine; the
# pid namespace ends the device stand-ins with the run.
set -e
cd "$(dirname "$0")"
dotnet build tests/HaloBatch.Tests
bash stubs/seed-registry.sh
export d=${XVFB_DISPLAY:-98}
exec unshare -n -p -f --mount-proc bash -c '
ip link set lo up
ip link set lo multicast on
ip route add 224.0.0.0/4 dev lo
rm -f /tmp/.X$d-lock /tmp/.X11-unix/X$d
Xvfb :$d -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
for i in $(seq 50); do [ -e /tmp/.X11-unix/X$d ] && break; sleep 0.2; done
export DISPLAY=:$d PATH="$PWD/stubs/bin:$PATH" MONO_IOMAP=all
dotnet test tests/HaloBatch.Tests --no-build "$@"
' _ "$@"
