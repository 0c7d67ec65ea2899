#!/usr/bin/env bash
# Builds both programs, the stand-ins in stubs/ and the tests, then runs the tests under Mono
# (xunit.runner.console) with a virtual display. The tests get a home folder of their own, so
# settings, Mono's registry and its key store never touch the user's.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ZalteTra.slnx -nologo -v q -clp:ErrorsOnly
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
set +e
HOME="$home" XDG_DATA_HOME="$home/share" MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/Debug/net48/ZalteTra.Tests.dll -parallel none -noshadow "$@" | tee "$home/result.txt"
code=${PIPESTATUS[0]}
set -e
line=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$home/result.txt" | tail -1)
rm -rf "$home"
if [ -n "$line" ]; then
  set -- $(echo "$line" | tr -dc '0-9 ')
  echo "tests: $(($1 - $2 - $3 - $4)) passed, $(($2 + $3)) failed, $4 skipped"
fi
exit "$code"
