#!/bin/sh
# Starts the updater against the stand-ins: the sample install (install.sh), the stand-in update server on
# 127.0.0.1:5080 serving stubs/site, and stubs/ first on PATH for the xdg-open stand-in.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
sh "$stubs/install.sh"
dotnet build "$stubs/UpdateServer" -v q -nologo
dotnet "$stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll" --site "$stubs/site" --urls http://127.0.0.1:5080 &
server=$!
trap 'kill $server' EXIT
until curl -s -o /dev/null http://127.0.0.1:5080/tmpatches/50/patches.txt; do sleep 0.5; done
PATH="$stubs:$PATH" TM_UPDATES_URL=http://127.0.0.1:5080 dotnet run --project "$stubs/../src"
