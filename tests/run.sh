#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests, then runs each test class in a test host of
# its own under Xvfb: Mono's Windows Forms keeps per-process state (the thread of the first control)
# that one class's windows would leave behind for the next.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build tests/Tests.csproj
for class in $(grep -ho '^public class [A-Za-z]*Tests' tests/*.cs | awk '{print $3}'); do
  xvfb-run -a dotnet test tests/Tests.csproj --no-build --filter "FullyQualifiedName~$class."
done
