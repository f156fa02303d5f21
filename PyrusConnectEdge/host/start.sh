#!/usr/bin/env bash
# Builds the solution and the managed half of edge-js, then runs run.js on this script's standard input.
# Build output goes to standard error, so standard output holds only the results.
set -e
cd "$(dirname "$0")"
shopt -s nullglob
sln=(../../*.sln ../../*.slnx)
dotnet build -c Release "${sln[0]}" </dev/null >&2
[ -d node_modules ] || npm_config_nodedir=/usr npm install </dev/null >&2
bootstrap=node_modules/edge-js/lib/bootstrap
if [ ! -f $bootstrap/bin/Release/bootstrap.dll ]; then
    # The registry here serves only System.Console 4.3.0; the repo's Directory.Build.props must not apply.
    sed -i 's/"System.Console" Version="4.3.1"/"System.Console" Version="4.3.0"/' node_modules/edge-js/src/double/Edge.js/Edge.js.csproj
    (cd $bootstrap && dotnet build -c Release -p:ImportDirectoryBuildProps=false </dev/null >&2)
fi
# Assigned on the command line, not exported, so bash does not warn where the en_GB locale is not generated.
LANG=en_GB.UTF-8 LC_ALL=en_GB.UTF-8 EDGE_USE_CORECLR=1 node run.js
