#!/usr/bin/env bash
# Builds the library, the CryptoAPI stand-in (stubs/), the example and the tests, makes a test token and runs
# the tests under Mono in a virtual X display. Test homes, token and results live in .run/.
set -uo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
stubs/build.sh || exit 1
dotnet build example/Example.csproj -nologo -v q -o .run/example >/dev/null || { echo "example build failed"; exit 1; }
dotnet build tests/Customs.BravaRia.Tests/Customs.BravaRia.Tests.csproj -nologo -v q -o .run/tests || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

export HOME="$root/.run/test-home" BRAVARIA_TOKEN="$root/.run/test-token" TMPDIR="$root/.run/test-tmp"
unset XDG_CONFIG_HOME XDG_DATA_HOME
rm -rf "$HOME" "$BRAVARIA_TOKEN" "$TMPDIR" && mkdir -p "$HOME" "$TMPDIR"
stubs/bin/mktoken || exit 1

cd .run/tests
xvfb-run -a mono "$runner" Customs.BravaRia.Tests.dll -noshadow -parallel none "$@" 2>&1 | tee ../test.log
status=${PIPESTATUS[0]}
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' ../test.log | tail -n 1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
if [ -z "$summary" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
