#!/bin/bash
# Stands in for a Windows machine's launch of NhNotifSys.exe: sets up this Linux host (Mono,
# the native stand-ins, the stand-in folder, a display) and runs the built program with the
# arguments given, e.g.  stubs/run.sh /app <id> /dialog
set -e
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
OUT="$(cd "$HERE/.." && pwd)/src/bin/Debug/net48"
if [ ! -f "$OUT/NhNotifSys.exe" ]; then
    echo "run.sh: $OUT/NhNotifSys.exe is not built" >&2
    exit 1
fi

export MONO_IOMAP=all
# Deployed copies of the program (elsewhere than OUT) still find the stand-ins and assemblies.
export LD_LIBRARY_PATH="$OUT${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_PATH="$OUT${MONO_PATH:+:$MONO_PATH}"
export STANDIN_DIR="${STANDIN_DIR:-$HOME/.standin}"
mkdir -p "$STANDIN_DIR"

# The system copy, System32\NhNotifSys.exe on Windows, is /NhNotifSys.exe here (no System folder).
ln -sf "$OUT/NhNotifSys.exe" /NhNotifSys.exe || echo "run.sh: cannot link /NhNotifSys.exe" >&2
# Mono gives \NhNotifSys.exe's Assembly.Location as the working folder joined with it: from OUT it exists.
cd "$OUT"

if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a mono "$OUT/NhNotifSys.exe" "$@"
fi
exec mono "$OUT/NhNotifSys.exe" "$@"
