#!/usr/bin/env bash
# Starts ElneRel against the stand-ins in stubs/: the package feed (feed.py, serving stubs/feed on
# a loopback port) and Chocolatey's command line (chocolatey/bin/choco.exe, in a fresh Chocolatey
# folder whose one enabled source is that feed). Arguments go on to the program.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
work="$(mktemp -d)"
python3 "$stubs/feed.py" "$stubs/feed" 0 > "$work/feed.url" &
feed=$!
trap 'kill $feed 2>/dev/null; rm -rf "$work"' EXIT
until [ -s "$work/feed.url" ]; do sleep 0.1; done

export ChocolateyInstall="$work/chocolatey"
mkdir -p "$ChocolateyInstall/bin"
cp "$stubs/chocolatey/bin/choco.exe" "$ChocolateyInstall/bin/"
"$ChocolateyInstall/bin/choco.exe" source add --name=elvatia --source="$(head -n 1 "$work/feed.url")" > /dev/null
# DotNetRuntimeService writes elvatia.log to the system's temp folder; "Elvatia Log" looks in TEMP.
export TEMP="${TMPDIR:-/tmp}"

dotnet run --project "$stubs/../src" -- "$@"
