#!/usr/bin/env bash
# Starts the back end on http://127.0.0.1:8080/ in the foreground until stopped: nginx in front of
# fastcgi-mono-server4, which serves src/.
set -e
cd "$(dirname "$0")"
bash setup.sh
dotnet build src/BackEnd.csproj
nginx -c "$PWD/nginx.conf"
trap 'nginx -c "$PWD/nginx.conf" -s stop' EXIT
MONO_TRACE_LISTENER=Console.Error fastcgi-mono-server4 /applications=/:"$PWD/src/" /socket=tcp:127.0.0.1:9000
