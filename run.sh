#!/bin/bash
# Starts HaloBatch under Mono with the Windows-host stand-ins from stubs/ in place:
#   bash run.sh [settings.ini] [list.hlo] [other args]
# libkernel32.so / libuser32.so (built beside the exe by the build), the MachineGuid
# registry value (stubs/seed-registry.sh) and arp / netsh / explorer.exe (stubs/bin on PATH).
root=$(cd "$(dirname "$0")" && pwd)
out="$root/src/bin/Debug/net48"
for f in HaloBatch.exe libkernel32.so libuser32.so; do
    if [ ! -f "$out/$f" ]; then
        echo "run.sh: $out/$f is missing; build first: cd src && dotnet build" >&2
        exit 1
    fi
done
[ -w /etc/mono/registry ] || export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$HOME/.mono/registry}"
bash "$root/stubs/seed-registry.sh" || exit 1
export PATH="$root/stubs/bin:$PATH"
export MONO_IOMAP=all
# The program changes to its own folder at start, so settings and list files become absolute.
args=()
for a in "$@"; do
    case $a in
        /*) ;;
        *.ini|*.hlo) a="$PWD/$a" ;;
    esac
    args+=("$a")
done
exec mono "$out/HaloBatch.exe" "${args[@]}"
