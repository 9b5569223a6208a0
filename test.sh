#!/usr/bin/env bash
# Builds the three parts, starts the SQL Server stand-in with the sample database, runs the tests,
# then serves the sample site and fails unless its page shows the sample rows.
set -eu
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build DALComp.slnx
trap 'kill $(jobs -p) 2>/dev/null' EXIT
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe DALComp/Data/Sample.sql &
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
dotnet test DALComp.slnx --no-build
bash Selsalor.DALComp/serve-sample.sh &
page=$(curl -sf --retry 30 --retry-connrefused --retry-delay 1 http://127.0.0.1:8080/Default.aspx) || true
if grep -q "Ann Lee (London)" <<< "$page" && grep -q "Ben Ode (-)" <<< "$page"; then
    echo "Sample site: Default.aspx shows the sample rows"
else
    echo "Sample site: FAILED, Default.aspx shows: $page"
    exit 1
fi
