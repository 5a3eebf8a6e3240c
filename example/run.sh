#!/usr/bin/env bash
# Runs the example (a COM client's part) on the CryptoAPI stand-in of stubs/, with a test token made by
# stubs/bin/mktoken on first use. Everything it sets up lives in .run/ of the checkout.
#   example/run.sh sign example/document.xml AV0001 goods,carrier 5 > signed.xml
#   example/run.sh verify signed.xml SID-goods 11
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
"$root/stubs/build.sh"
dotnet build "$root/example/Example.csproj" -nologo -v q -o "$root/.run/example" >/dev/null
export HOME="$root/.run/home" BRAVARIA_TOKEN="$root/.run/token"
unset XDG_CONFIG_HOME XDG_DATA_HOME
mkdir -p "$HOME"
[ -d "$BRAVARIA_TOKEN/423" ] || "$root/stubs/bin/mktoken"
args=("$@")
[ $# -ge 2 ] && [ "$1" != error ] && args[1]=$(realpath "$2")
cd "$root/.run"
# Under Mono the common settings file is "DranoLix\BravaRiaCustoms.config" in the working folder.
cp "$root/src/BravaRiaCustoms.config" 'DranoLix\BravaRiaCustoms.config'
exec mono "$root/.run/example/Customs.BravaRia.Example.exe" "${args[@]}"
