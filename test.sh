#!/usr/bin/env bash
# Builds the program and its tests, puts the stand-ins of stubs/ beside them with a fresh SoftHSM
# token (TestToken, PIN 1234) and runs the tests under Mono with xunit's console runner.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
out="$root/tests/bin/Debug/net48"
dotnet build "$root/tests/RequestGenerator.Tests.csproj" -nologo -v q
state="$root/.run/test"
rm -rf "$state"
unset MONO_REGISTRY_PATH
. "$root/stubs/setup.sh" "$out" "$state"
# No test may open a dialog: without a display, one fails at once instead of waiting.
unset DISPLAY
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
mono "$runner" "$out/RequestGenerator.Tests.dll" -noshadow -parallel none | tee "$state/result.txt"
rc=${PIPESTATUS[0]}
# The closing line in the plain form: "N passed, N failed".
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$state/result.txt" | tail -1 |
    awk -F'[:,] *' '{ print $2 - $4 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }'
exit $rc
