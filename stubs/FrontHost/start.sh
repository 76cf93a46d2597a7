#!/usr/bin/env bash
# Part of the stand-in of the POS host program (FrontHost): starts what a run of the plugin needs on this machine
# and then the host with the plugin. It builds the plugin and the stand-ins, starts the MariaDB of the SQL Server Compact
# stand-in and the Számlázz Agent stand-in (127.0.0.1, AGENT_PORT, with the key AGENT_KEY), copies the built
# plugin into RUN/plugin and points its settings at them. The events come from the file given, else from the
# terminal (see `FrontHost.exe --help`).
#
#   stubs/FrontHost/start.sh [EVENTS-FILE]
set -euo pipefail
cd "$(dirname "$0")/../.."
RUN=${RUN:-/tmp/szamlazz-run}
AGENT_PORT=${AGENT_PORT:-18931}
AGENT_KEY=${AGENT_KEY:-demo-agent-key}

rm -rf "$RUN" && mkdir -p "$RUN"
for project in src stubs/SzamlazzAgent stubs/FrontHost; do
    dotnet build "$project" -nologo > "$RUN/build.log" 2>&1 || { cat "$RUN/build.log" >&2; exit 1; }
done
eval "$(bash stubs/SqlServerCe/start-mariadb.sh)"
export SQLCE_MARIADB

cp -r src/bin/Debug/net48 "$RUN/plugin"
mono stubs/SzamlazzAgent/bin/Debug/net48/SzamlazzAgent.exe --prefix "http://127.0.0.1:$AGENT_PORT/" --key "$AGENT_KEY" \
    > "$RUN/agent.log" 2>&1 &
agent=$!
trap 'kill $agent 2>/dev/null' EXIT
for _ in $(seq 100); do
    (echo > "/dev/tcp/127.0.0.1/$AGENT_PORT") 2>/dev/null && break
    sleep 0.1
done

mono stubs/FrontHost/bin/Debug/net48/FrontHost.exe --plugin "$RUN/plugin/Resto.Front.Api.SzamlazzInvocePlugin.dll" \
    --data "$RUN/data" --setting "Url=http://127.0.0.1:$AGENT_PORT/" --setting "AgentKey=$AGENT_KEY" ${1:+--events "$1"}
