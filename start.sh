#!/usr/bin/env bash
# Starts the server stand-in (stubs/Server) with its sample data, then the start example
# (examples/Start), and stops the server when the example ends.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/Server/Server.csproj -nologo -v q
dotnet build examples/Start/Start.csproj -nologo -v q
dotnet stubs/Server/bin/Debug/net10.0/Server.dll stubs/Server/data &
SERVER=$!
trap 'kill $SERVER' EXIT
# Wait until the server listens on its socket port.
for i in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/4502) 2>/dev/null && break
  sleep 0.2
done
dotnet examples/Start/bin/Debug/net10.0/Start.dll
