#!/usr/bin/env bash
# Starts the setup under Wine, which stands in for Windows here (see README.md). It publishes the setup and the
# stand-in .NET runtime for Windows into out/, serves the runtime on 127.0.0.1, points the setup's download at it
# and runs the setup in this terminal with the arguments given: none or `install`, or `uninstall`.
# WINEPREFIX is yours to set.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
rid=win-x64
[ "$(uname -m)" = aarch64 ] && rid=win-arm64

# Each in a folder of its own: Windows looks for `dotnet` beside the setup first
for project in src/OnlineMARK.Setup.csproj stubs/DotnetRuntime/DotnetRuntime.csproj; do
    dotnet publish "$root/$project" -c Release -r "$rid" --self-contained -p:PublishSingleFile=true \
        -p:IncludeAllContentForSelfExtract=true -o "$root/out/$(basename "$project" .csproj)" >/dev/null
done

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server --bind 127.0.0.1 --directory "$root/out/DotnetRuntime" "$port" >/dev/null 2>&1 &
trap 'kill $!' EXIT
export ONLINEMARK_RUNTIME_URL="http://127.0.0.1:$port/dotnet.exe"
wine "$root/out/OnlineMARK.Setup/OnlineMARK_Setup.exe" "$@"
