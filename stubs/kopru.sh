#!/usr/bin/env bash
# Runs the built EskiSistemKoprusu.exe under Mono inside the stand-in environment of stubs/ortam.sh
# (run that first); stdin and stdout pass through. Usage: stubs/kopru.sh ARGS...
kok="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
. "$kok/stubs/ortam-degiskenleri.sh"
exec mono "$kok/src/bin/Debug/net48/EskiSistemKoprusu.exe" "$@"
