#!/usr/bin/env bash
# Builds if needed, puts the stand-ins of stubs/ beside the exe, makes the listener's certificate
# for port 8082 when it is missing, and runs the program in the foreground (Enter stops it).
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
out="$root/src/bin/Debug/net48"
if [ ! -f "$out/RequestGenerator.exe" ] || [ -n "$(find "$root/src" "$root/stubs" -newer "$out/RequestGenerator.exe" -name '*.cs*' -not -path '*/obj/*' -not -path '*/bin/*')" ]; then
    dotnet build "$root/src/RequestGenerator.csproj" -nologo -v q
fi
. "$root/stubs/setup.sh" "$out" "${RG_STATE_DIR:-$root/.run}"
certs="$HOME/.config/.mono/httplistener"
if [ ! -f "$certs/8082.cer" ]; then
    mkdir -p "$certs"
    (cd "$certs" && makecert -r -n "CN=localhost" -sv 8082.pvk 8082.cer >/dev/null)
fi
# The program's dialogs need an X display; without one, a virtual one (Xvfb :99) serves.
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    if [ ! -e /tmp/.X99-lock ]; then
        Xvfb :99 -nolisten tcp >/dev/null 2>&1 &
        sleep 1
    fi
fi
# Mono names another process after its runtime binary, so the runtime runs under the program's
# name here: that is what the check for a copy already running looks for.
cp -u "$(readlink -f "$(command -v mono)")" "$out/RequestGenerator"
cd "$out"
exec ./RequestGenerator RequestGenerator.exe visible
