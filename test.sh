#!/bin/bash
# Builds HaloBatch and its stand-ins, then runs the tests under Mono with Xvfb, inside a network
# namespace of their own (lo up, multicast on) so that no test traffic leaves this machine.
set -e
cd "$(dirname "$0")"
dotnet build tests/HaloBatch.Tests
bash stubs/seed-registry.sh
export d=${XVFB_DISPLAY:-98}
exec unshare -n bash -c '
ip link set lo up
ip link set lo multicast on
ip route add 224.0.0.0/4 dev lo
Xvfb :$d -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
xvfb=$!
trap "kill $xvfb" EXIT
sleep 1
export DISPLAY=:$d PATH="$PWD/stubs/bin:$PATH" MONO_IOMAP=all
dotnet test tests/HaloBatch.Tests --no-build "$@"
' _ "$@"
