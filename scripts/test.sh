#!/usr/bin/env bash
# Installs what is missing, starts the services the tests need, builds and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
started=$(bash scripts/services.sh)
trap '[ -z "$started" ] || kill $started 2>/dev/null || true' EXIT
export MONO_IOMAP=all
dotnet test tests/TELVANEX.Server.Tests --nologo
