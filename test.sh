#!/usr/bin/env bash
# The one build-and-test command: installs what is missing, builds All.sln with dotnet,
# runs the xunit tests under Mono (in Xvfb, for the windows) and prints "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
PKGS="mono-devel libmono-system-windows-forms4.0-cil libmono-system-management4.0-cil libgdiplus xvfb xauth ffmpeg"
missing=$(for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
dotnet build All.sln -nologo -v q -clp:ErrorsOnly
nuget=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$nuget/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
# Mono keeps HKLM in files; the run gets its own (the tests write HKLM keys), and its own temp folder.
export MONO_REGISTRY_PATH=$(mktemp -d) TMPDIR=$(mktemp -d)
# The two CalteLor programs run in processes of their own: their worker threads draw into Mono's Windows Forms,
# which now and then dies natively (X11/libgdiplus are not thread-safe); such a process (or one that hangs), and only that, runs once more.
passed=0 failed=0 status=0
for group in "-noclass Tests.CalteLorTests -noclass Tests.TriggerTests" "-class Tests.CalteLorTests" "-class Tests.TriggerTests"; do
  for try in 1 2; do
    result="$TMPDIR/result-$RANDOM.xml"
    xvfb-run -a -s "-screen 0 1600x1000x24" timeout -k 10 900 mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow $group -xml "$result" || true
    [ -s "$result" ] && break
    echo "test process for '$group' ended without a result (try $try)"
  done
  if [ ! -s "$result" ]; then status=1; continue; fi
  passed=$((passed + $(grep -o '<assembly [^>]*' "$result" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*')))
  failed=$((failed + $(grep -o '<assembly [^>]*' "$result" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')))
done
echo "$passed passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$passed" -gt 0 ]
