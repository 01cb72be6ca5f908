#!/usr/bin/env bash
# Runs one pass of PulseConsole.exe as its users do, against the stand-ins: the Pulse servers (stubs/PulseServer),
# the SOS client installation (stubs/SOSClient) and WMI (stubs/System.Management, beside PulseConsole.exe).
# Usage (after dotnet build): stubs/run-pulseconsole.sh [WORKDIR, default /tmp/pulseconsole] [PulseConsole.exe switches]
# The first run lays out WORKDIR: install/ (PulseConsole.exe, its .config, pulsekey.txt), "c:/program files/SOS Online
# Backup/" (the SOS stand-in, where PulseConsole's search of drives c: to z: finds it), ProgramData/ (ALLUSERSPROFILE),
# home/ (HOME, where PulseConsole keeps its user settings) and data.xml (the stand-in's data, from stubs/PulseServer/seed.xml).
# Later runs reuse it, as a machine keeps its install. What reached the Pulse servers stays in WORKDIR/data.xml.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
work=${1:-/tmp/pulseconsole}
shift || true
mkdir -p "$work" && cd "$work"
if [ ! -e install ]; then
  mkdir install home ProgramData
  cp "$root"/src/PulseConsole/bin/Debug/net48/*.{exe,dll,config} install/
  echo "pulsekey: PulseDemoKey" > install/pulsekey.txt
  sos="c:/program files/SOS Online Backup"
  mkdir -p "$sos"
  cp -r "$root"/stubs/SOSClient/bin/* "$root"/stubs/SOSClient/{users.txt,*.folders,*.files,logs} "$sos"/
  # a backup session is named after its log's creation time: each log gets the time that its name holds
  for f in "$sos"/logs/*; do touch -t "$(basename "$f" | grep -o '[0-9]\{12\}')" "$f"; done
fi
[ -e data.xml ] || cp "$root"/stubs/PulseServer/seed.xml data.xml
mono "$root"/stubs/PulseServer/bin/Debug/net48/PulseServer.exe data.xml 12345 > server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
until curl -s -o /dev/null "http://localhost:12345/PulseServers()"; do sleep 0.2; done
rc=0
HOME="$work/home" ALLUSERSPROFILE="$work/ProgramData" mono install/PulseConsole.exe "$@" || rc=$?
echo "PulseConsole.exe exit code: $rc.  What reached the Pulse server stand-in is in $work/data.xml."
exit $rc
