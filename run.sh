#!/usr/bin/env bash
# ./run.sh test   builds everything and runs the tests; ./run.sh start   starts the app on the stand-in device.
# Both start Azurite (npm) as the Azure Table service on 127.0.0.1:10002 unless it already runs there.
set -euo pipefail
cd "$(dirname "$0")"
[ -x node_modules/.bin/azurite-table ] || npm ci --no-audit --no-fund >&2
# The account that the device's settings (stubs/Device/settings.json) point the app at.
export AZURITE_ACCOUNTS="caldarix:Y2FsZGFyaXgtc3RhbmRpbi10YWJsZS1rZXktMjAyNiE="
up() { (exec 3<>/dev/tcp/127.0.0.1/10002) 2>/dev/null; }
if ! up; then
  node_modules/.bin/azurite-table --tableHost 127.0.0.1 --inMemoryPersistence --silent --disableTelemetry \
    </dev/null >/dev/null 2>&1 &
  azurite=$!
  trap 'kill $azurite 2>/dev/null; wait $azurite 2>/dev/null || true' EXIT
  for _ in $(seq 100); do up && break; sleep 0.2; done
  up || { echo "Azurite did not start on 127.0.0.1:10002" >&2; exit 1; }
fi
case "${1:-test}" in
  test) dotnet test Caldarix.slnx ;;
  start) shift; dotnet run --project stubs/Device -- "$@" ;;
  *) echo "usage: ./run.sh test|start" >&2; exit 2 ;;
esac
