#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests, then runs each test class in a test host of
# its own under Xvfb: Mono's Windows Forms keeps per-process state (the thread of the first control)
# that one class's windows would leave behind for the next. The hosts run in two lanes side by side,
# each on X displays of its own, as the source tests mostly wait on the instrument stand-in: the
# source tests but SPT.8 in one, SPT.8 and the other classes in the other.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build tests/Tests.csproj
host() { xvfb-run -a -n "$1" dotnet test tests/Tests.csproj --no-build --filter "$2"; }
lane() {
  local display=$1; shift
  for filter in "$@"; do host "$display" "$filter" || return 1; done
}
others=()
for class in $(grep -ho '^public class [A-Za-z]*Tests' tests/*.cs | awk '{print $3}' | grep -vx QuadDrawSourceTests); do
  others+=("FullyQualifiedName~$class.")
done
log=$(mktemp -d)
lane 90 "FullyQualifiedName~QuadDrawSourceTests.&FullyQualifiedName!~.SPT8" > "$log/1" 2>&1 & first=$!
lane 95 "FullyQualifiedName~QuadDrawSourceTests.SPT8" "${others[@]}" > "$log/2" 2>&1 & second=$!
status=0
wait $first || status=1
wait $second || status=1
cat "$log/1" "$log/2"
rm -r "$log"
exit $status
