#!/bin/bash
# Stand-in for the Windows registry value HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid,
# which src/Ini.cs GetMachID reads. Mono keeps the LocalMachine hive as folders under
# $MONO_REGISTRY_PATH (default /etc/mono/registry), one values.xml per key; this seeds the
# value, when absent, from /etc/machine-id written in GUID form (8-4-4-4-12 lower-case hex).
set -e
dir="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/cryptography"
file="$dir/values.xml"
if [ -f "$file" ] && grep -q 'name="MachineGuid"' "$file"; then
    exit 0
fi
id=$(tr -dc '0-9a-fA-F' < /etc/machine-id 2>/dev/null | tr 'A-F' 'a-f' || true)
if [ ${#id} -ne 32 ]; then
    id=$(tr -d '-' < /proc/sys/kernel/random/uuid)
fi
guid="${id:0:8}-${id:8:4}-${id:12:4}-${id:16:4}-${id:20:12}"
value="<value name=\"MachineGuid\"
type=\"string\">$guid</value>"
mkdir -p "$dir"
if [ -f "$file" ] && grep -q '</values>' "$file"; then
    # Other values are kept; the new one goes before the closing tag.
    tmp=$(mktemp "$dir/values.XXXXXX")
    awk -v v="$value" '/<\/values>/ && !done { print v; done = 1 } { print }' "$file" > "$tmp"
    mv "$tmp" "$file"
else
    printf '<values>\n%s\n</values>\n' "$value" > "$file"
fi
echo "seed-registry: MachineGuid $guid in $file"
