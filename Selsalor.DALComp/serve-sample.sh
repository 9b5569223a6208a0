#!/usr/bin/env bash
# Serves the sample site (Sample/) at http://127.0.0.1:8080/ through fastcgi-mono-server4 and nginx.
# Build first (dotnet build DALComp.slnx) and start the SQL Server stand-in; stop with Ctrl+C.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/Sample/bin" "$here/run"
cp "$here"/bin/Debug/net48/Selsalor.DALComp.dll "$here"/bin/Debug/net48/Selsalor.DALComp.Compiler.dll "$here/Sample/bin/"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap 'exit 0' INT TERM
fastcgi-mono-server4 /applications=/:"$here/Sample" /socket=tcp:127.0.0.1:9000 &
nginx -p "$here/" -c "$here/nginx.conf" -e "$here/run/error.log" -g "daemon off;" &
wait
