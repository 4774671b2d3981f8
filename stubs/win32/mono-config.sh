#!/bin/sh
# Writes a Mono config ($2): the system one plus an entry for each function of the kernel32 stand-in ($1).
# Mono's own config maps kernel32.dll to the runtime itself, so without these entries the stand-in is never
# asked. The launcher and the tests find it through MONO_CONFIG (README, tests/SolvoVel.Tests/test.runsettings).
entries=$(nm -D --defined-only "$1" | awk '$2 == "T" { printf "\t\t<dllentry dll=\"kernel32\" name=\"%s\" target=\"%s\"/>\n", $3, $3 }')
awk -v e="$entries" '{ print } /<dllmap dll="i:kernel32.dll">/ { print e }' /etc/mono/config > "$2"
