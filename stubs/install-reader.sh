#!/bin/sh
# Does to Mono's registry what the viewer's installer does and AcroMon reads: App Paths\AcroRd32.exe
# and App Paths\Acrobat.exe hold install paths that name the version, and the per-user keys
# HKCU\Software\Adobe\Acrobat Reader\<version>\Privileged and Adobe Acrobat\<version>\Privileged exist.
# Usage: install-reader.sh [version folder, default "DC"]
version="${1:-DC}"
# Mono keeps each key in a folder with a lower-cased name.
key=$(printf %s "$version" | tr A-Z a-z)
machine=/etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/"app paths"
user="$HOME/.mono/registry/CurrentUser/software/adobe"
mkdir -p "$machine/acrord32.exe" "$machine/acrobat.exe" "$user/acrobat reader/$key/privileged" "$user/adobe acrobat/$key/privileged"
printf "%s\n" "<values><value name=\"\" type=\"string\">C:\\Program Files (x86)\\Adobe\\Acrobat Reader $version\\Reader\\AcroRd32.exe</value></values>" > "$machine/acrord32.exe/values.xml"
printf "%s\n" "<values><value name=\"\" type=\"string\">C:\\Program Files (x86)\\Adobe\\Acrobat $version\\Acrobat\\Acrobat.exe</value></values>" > "$machine/acrobat.exe/values.xml"
