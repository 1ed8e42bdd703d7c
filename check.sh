#!/usr/bin/env bash
# Installs what is missing (Debian packages), builds everything and runs the tests under Mono in
# Xvfb, one at a time, since every form of the process shares Mono's X11 driver and fontconfig.
# Prints "N passed, N failed" and exits non-zero on any failure.
set -eu
cd "$(dirname "$0")"
packages="mono-complete xvfb xauth libgdiplus fonts-ipafont-gothic x11-apps curl gcc"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
dotnet build tcoverlay.slnx -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
set +e
MONO_IOMAP=all xvfb-run -a mono "$runner" tests/bin/tcoverlay.Tests.dll -noshadow -parallel none | tee /tmp/tcoverlay-tests.log
status=${PIPESTATUS[0]}
set -e
summary=$(grep -E "Total: [0-9]+" /tmp/tcoverlay-tests.log | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$status" -eq 0 ] && [ -n "$summary" ]
