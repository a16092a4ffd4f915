#!/usr/bin/env bash
# Stand-in host for what Windows gives this program, for Linux with Mono.
# Usage: stubs/host.sh <command...>
# Points Mono's registry (MONO_REGISTRY_PATH) and event log (MONO_EVENTLOG_TYPE) at a state folder
# of its own (stubs/state, ignored by git, or $WARDEN_STATE), puts the stand-in schtasks.exe and the
# compiled stand-ins on PATH, seeds the Terminal Server keys and the Security log when the folder
# is new, then runs the command.
set -e
stubs="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
state="${WARDEN_STATE:-$stubs/state}"
mkdir -p "$state/bin" "$state/tasks"
state="$(cd "$state" && pwd)"

export MONO_REGISTRY_PATH="$state/registry"
export MONO_EVENTLOG_TYPE="local:$state/eventlog"
export SCHTASKS_DIR="$state/tasks"
export PATH="$stubs/bin:$state/bin:$PATH"

# The C# stand-ins are built with Mono's compiler when missing or older than their source.
for src in "$stubs"/*.cs; do
    name="$(basename "$src" .cs)"
    exe="$state/bin/$name.exe"
    if [ ! -f "$exe" ] || [ "$src" -nt "$exe" ]; then
        mcs -nologo -out:"$exe" "$src" >/dev/null
        printf '#!/bin/sh\nexec mono "%s" "$@"\n' "$exe" > "$state/bin/$name"
        chmod +x "$state/bin/$name"
    fi
done

if [ ! -d "$state/registry" ]; then
    seed-windows
fi

exec "$@"
