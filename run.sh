#!/usr/bin/env bash
# Builds the service and serves it on http://127.0.0.1:8080/EvroLin.asmx until stopped, with what it calls:
# redis-server, the mail stand-in (aiosmtpd), the stubs/ program, fastcgi-mono-server4 and nginx.
# OFFLINE_APP, when set, is a second copy of the site served under /offline/ (test.sh sets it).
set -eu
cd "$(dirname "$0")"
root=$PWD
mkdir -p logs
dotnet build src/PayWeb.csproj -nologo -v q
dotnet build stubs/Stubs.csproj -nologo -v q
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
trap 'exit 143' TERM INT
redis-server --bind 127.0.0.1 --port 6379 --save '' --appendonly no > logs/redis.log 2>&1 & pids+=($!)
/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:2525 > logs/mail.log 2>&1 & pids+=($!)
dotnet stubs/bin/Stubs.dll stubs/data.json > logs/stubs.log 2>&1 & pids+=($!)
fastcgi-mono-server4 "/applications=/:$root/src/${OFFLINE_APP:+,/offline/:$OFFLINE_APP/}" \
    /socket=tcp:127.0.0.1:9000 > logs/fastcgi.log 2>&1 & pids+=($!)
nginx -p "$root" -c nginx.conf & pids+=($!)
echo "serving http://127.0.0.1:8080/EvroLin.asmx (logs in logs/, payment logs in src/logs/PayLogs/)"
wait
