#!/usr/bin/env bash
# Builds, starts the service as run.sh does (with a copy of the site under /offline/ whose IsOnline is 0),
# runs the tests against it over HTTP, and stops what it started by its process id.
set -eu
cd "$(dirname "$0")"
mkdir -p logs
rm -rf src/logs/PayLogs  # the tests read today's payment logs: this run's alone
dotnet build src/PayWeb.csproj -nologo -v q
offline=$(mktemp -d)
cp -r src/. "$offline"
sed -i 's#key="IsOnline" value="1"#key="IsOnline" value="0"#' "$offline/Web.config"
OFFLINE_APP=$offline bash run.sh > logs/run.log 2>&1 &
pid=$!
trap 'kill $pid; wait $pid || true; rm -rf "$offline"' EXIT
for i in $(seq 120); do
    curl -sf -X POST -d '' http://127.0.0.1:8080/EvroLin.asmx/PayHandShake > /dev/null && break
    kill -0 $pid || { cat logs/run.log; exit 1; }
    sleep 1
done
dotnet test tests/PayWeb.Tests.csproj -nologo
