#!/usr/bin/env bash
# Runs PulseUtilities.exe checkupdates as its users do, against the Pulse server stand-in (stubs/PulseServer).
# Usage (after dotnet build): stubs/run-checkupdates.sh [WORKDIR, default /tmp/pulseutilities]
# Lays out WORKDIR afresh: install/ (PulseUtilities.exe, the built PulseConsole.exe, pulsekey.txt), server/ (the upgrade
# it serves: a copy of the built PulseConsole.exe) and server/data.xml (the seed with one latest PulseConsoleUpgrades row,
# version 1.0.0.1, whose ByteCount and MD5 are what hashfiles prints for that file). The build's output is not touched.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
work=${1:-/tmp/pulseutilities}
rm -rf "$work" && mkdir -p "$work/install" "$work/server" && cd "$work"
cp "$root"/src/PulseClientUtilities/bin/Debug/net48/PulseUtilities.exe{,.config} install/
cp "$root"/src/PulseConsole/bin/Debug/net48/PulseConsole.exe install/
cp install/PulseConsole.exe server/
echo "pulsekey: PulseDemoKey" > install/pulsekey.txt
read -r _ bytes md5 < <(mono install/PulseUtilities.exe hashfiles | grep '^PulseConsole.exe ')
row="<m:properties><d:PulseConsoleUpgradesID m:type=\"Edm.Int32\">1</d:PulseConsoleUpgradesID><d:PulseConsoleVersion>1.0.0.1</d:PulseConsoleVersion><d:LatestVersion m:type=\"Edm.Boolean\">true</d:LatestVersion><d:UrlToDownload>http://localhost:12345/PulseConsole.exe</d:UrlToDownload><d:ByteCount m:type=\"Edm.Int32\">$bytes</d:ByteCount><d:MD5>$md5</d:MD5></m:properties>"
sed "s|<set name=\"PulseConsoleUpgrades\" key=\"PulseConsoleUpgradesID\" />|<set name=\"PulseConsoleUpgrades\" key=\"PulseConsoleUpgradesID\">$row</set>|" \
  "$root"/stubs/PulseServer/seed.xml > server/data.xml
mono "$root"/stubs/PulseServer/bin/Debug/net48/PulseServer.exe server/data.xml 12345 server > server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
until curl -s -o /dev/null "http://localhost:12345/PulseServers()"; do sleep 0.2; done
rc=0
(cd install && mono PulseUtilities.exe checkupdates) || rc=$?
echo "PulseUtilities.exe exit code: $rc.  The stand-in's PulseConsoleUpgradesLogs:"
curl -s "http://localhost:12345/PulseConsoleUpgradesLogs()"; echo
exit $rc
