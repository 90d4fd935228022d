#!/bin/sh
# Builds everything and runs the tests under Mono; ends with "N passed, N failed".
set -e
cd "$(dirname "$0")/.."
dotnet build tests/ELRITRA.Tests.csproj -nologo -v q
cd tests/bin/Debug/net48
# Maps the Windows paths that the code builds with backslashes onto real folders (see README).
export MONO_IOMAP=all
set +e
xvfb-run -a mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" ELRITRA.Tests.dll -noshadow -parallel none > test.log 2>&1
rc=$?
cat test.log
total=$(sed -n 's/.*Total: \([0-9]*\).*/\1/p' test.log | tail -1)
failed=$(sed -n 's/.*Failed: \([0-9]*\).*/\1/p' test.log | tail -1)
errors=$(sed -n 's/.*Errors: \([0-9]*\).*/\1/p' test.log | tail -1)
failed=$((${failed:-0} + ${errors:-1}))
echo "$((${total:-0} - ${failed})) passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ]
