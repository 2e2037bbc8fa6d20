#!/usr/bin/env bash
# Builds the whole solution and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export LANG=en_US.UTF-8 MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build Weltetia.sln -nologo -v q
out=$(mktemp)
status=0
dotnet test tests/Weltetia.Tests/Weltetia.Tests.csproj --no-build -nologo | tee "$out" || status=$?
summary=$(grep -E "Failed: +[0-9]+, Passed: +[0-9]+" "$out" | tail -1)
failed=$(sed -E 's/.*Failed: +([0-9]+).*/\1/' <<<"$summary")
passed=$(sed -E 's/.*Passed: +([0-9]+).*/\1/' <<<"$summary")
echo "tests: ${passed:-0} passed, ${failed:-0} failed"
rm -f "$out"
exit $status
