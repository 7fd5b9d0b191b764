#!/usr/bin/env bash
# Builds TalroVan, its tests and the stand-ins, starts Xvfb and the backend stand-in on loopback,
# runs every test under mono with the xunit console runner in a fresh settings folder, stops what it
# started and exits with the runner's status.
set -uo pipefail
cd "$(dirname "$0")"
PORT="${TALROVAN_STUB_PORT:-5078}"

missing=()
for pkg in mono-devel libmono-system-windows-forms4.0-cil xvfb; do
  dpkg -s "$pkg" >/dev/null 2>&1 || missing+=("$pkg")
done
if [ ${#missing[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
  $sudo apt-get update -q && DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q "${missing[@]}" || exit 1
fi

set -e
dotnet build tests/TalroVan.Tests.csproj -o build/tests -nologo -v q
# VpnCore starts sing-box.exe from the folder of the running assembly, here the tests' own.
dotnet build stubs/sing-box/sing-box.csproj -o build/tests -nologo -v q
dotnet build stubs/backend/Backend.csproj -o build/backend -nologo -v q
set +e

tmp=$(mktemp -d)
display=99
while [ -e "/tmp/.X11-unix/X$display" ] || [ -e "/tmp/.X$display-lock" ]; do display=$((display - 1)); done
Xvfb ":$display" -screen 0 1280x800x24 -nolisten tcp >"$tmp/xvfb.log" 2>&1 &
xvfb=$!
dotnet build/backend/Backend.dll --urls "http://127.0.0.1:$PORT" --Logging:LogLevel:Default=Warning >"$tmp/backend.log" 2>&1 &
backend=$!
trap 'kill $xvfb $backend 2>/dev/null; rm -rf "$tmp"' EXIT
for _ in $(seq 100); do curl -s -o /dev/null "http://127.0.0.1:$PORT/api/web/tariffs" && break; sleep 0.2; done

runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mkdir -p "$tmp/home" "$tmp/config"
HOME="$tmp/home" XDG_CONFIG_HOME="$tmp/config" DISPLAY=":$display" TALROVAN_API_URL="http://127.0.0.1:$PORT" \
  mono "$runner" build/tests/TalroVan.Tests.dll -noshadow "$@"
status=$?
[ $status -eq 0 ] || { echo "--- backend stand-in log"; tail -n 40 "$tmp/backend.log"; }
exit $status
