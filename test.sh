#!/usr/bin/env bash
# Installs what the build and the tests need, builds everything and runs the tests under Mono.
# The runner's results go to TestResults/results.xml. The tests run under Xvfb with openbox as the window
# manager: without one, a window cannot be minimised or restored.
set -euo pipefail
cd "$(dirname "$0")"

packages=(mono-complete xvfb xauth gcc libsqlite3-0 perl libdbd-sqlite3-perl openbox)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
command -v npm >/dev/null || missing+=(npm)
if [ ${#missing[@]} -gt 0 ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y --no-install-recommends "${missing[@]}"
fi

dotnet build CAPI.slnx -c Release

# The runner runs from the tests' folder with their config and no AppDomain of its own: under Mono, unloading
# one now and then hangs the runner when it ends.
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net452"
tests=tests/CAPI.Tests/bin/Release/net48
cp "$runner"/xunit.console.exe "$runner"/xunit.runner.*.dll "$tests"/
cp "$tests"/CAPI.Tests.dll.config "$tests"/xunit.console.exe.config
mkdir -p TestResults
MONO_IOMAP=all xvfb-run -a sh -c 'openbox >/dev/null 2>&1 & exec mono "$@"' sh "$tests"/xunit.console.exe \
  "$tests"/CAPI.Tests.dll -parallel none -noshadow -noappdomain -xml TestResults/results.xml
