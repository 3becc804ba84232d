#!/usr/bin/env bash
# Starts the server and starts it again each time it ends its own process to restart (it kills itself: exit 137).
cd "$(dirname "$0")"
dotnet build src || exit
while true; do
    dotnet run --project src --no-build "$@"
    rc=$?
    [ "$rc" -eq 137 ] || exit "$rc"
done
