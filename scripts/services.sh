#!/usr/bin/env bash
# Starts Azurite's table service on 127.0.0.1:10002 (from npm, into run/) unless something listens
# there already, with the storage accounts of stubs/ManagementApi/data.json. Prints the pid it started.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p run
[ -x run/node_modules/.bin/azurite-table ] || (cd run && npm install --no-audit --no-fund --silent azurite@3.37.0 >/dev/null)
listening() { (exec 3<>/dev/tcp/127.0.0.1/10002) 2>/dev/null; }
if ! listening; then
  export AZURITE_ACCOUNTS="devstoreaccount1:Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;branchnorth:YnJhbmNobm9ydGgtc3RvcmFnZS1rZXktZm9yLWF6dXJpdGU="
  setsid run/node_modules/.bin/azurite-table --tableHost 127.0.0.1 --location run/azurite --skipApiVersionCheck --silent >run/azurite.log 2>&1 </dev/null &
  echo $!
  for _ in $(seq 50); do listening && break; sleep 0.2; done
fi
