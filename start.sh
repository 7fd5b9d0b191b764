#!/usr/bin/env bash
# Builds TalroVan and the stand-ins in stubs/, starts the backend stand-in on loopback and runs the
# client against it under mono, passing on this script's arguments (--minimized, --design-preview).
set -euo pipefail
cd "$(dirname "$0")"
PORT="${TALROVAN_STUB_PORT:-5077}"

dotnet build src/TalroVan.csproj -o build/app -nologo -v q
# The VPN core's stand-in goes beside TalroVan.exe, where VpnCore looks for sing-box.exe.
dotnet build stubs/sing-box/sing-box.csproj -o build/app -nologo -v q
dotnet build stubs/backend/Backend.csproj -o build/backend -nologo -v q

dotnet build/backend/Backend.dll --urls "http://127.0.0.1:$PORT" --Logging:LogLevel:Default=Warning > build/backend.log 2>&1 &
BACKEND=$!
trap 'kill $BACKEND 2>/dev/null || true' EXIT
for _ in $(seq 50); do curl -s -o /dev/null "http://127.0.0.1:$PORT/api/web/tariffs" && break; sleep 0.2; done

TALROVAN_API_URL="http://127.0.0.1:$PORT" mono build/app/TalroVan.exe "$@"
