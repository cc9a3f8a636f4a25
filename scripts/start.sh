#!/usr/bin/env bash
# Installs what is missing, makes the certificates, starts Azurite, the identity server and
# management API stand-in and the SQL Server stand-in, then the gateway with the sample start
# parameters (or the file given).
# Enter, Ctrl+C or SIGTERM stops the gateway, then the stand-ins.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
parameters=$(realpath "${1:-scripts/ServerStartParameter.sample.json}")
dotnet build src --nologo -v q
dotnet build stubs/ManagementApi --nologo -v q
dotnet build stubs/SqlServer --nologo -v q
export CERTIFICATE_DIRECTORY=$PWD/run/certificates MONO_IOMAP=all
bash scripts/certificates.sh "$CERTIFICATE_DIRECTORY"
pids=$(bash scripts/services.sh)
mono stubs/ManagementApi/bin/Debug/net48/ManagementApi.exe http://127.0.0.1:5080/ >run/management-api.log 2>&1 </dev/null &
pids="$pids $!"
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 run/sqlserver >run/sqlserver.log 2>&1 </dev/null &
pids="$pids $!"
trap 'kill $pids 2>/dev/null || true' EXIT
sleep 2
mono src/bin/Debug/net48/TELVANEX.Server.exe "$parameters"
