#!/usr/bin/env bash
# Runs the built EskiSistemKoprusu.exe under Mono inside the stand-in environment of stubs/ortam.sh
# (run that first); stdin and stdout pass through. Usage: stubs/kopru.sh ARGS...
kok="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
. "$kok/stubs/ortam-degiskenleri.sh"
# The USS web service is reached through the stand-in's CONNECT proxy (stubs/Sunucular/Uss), on this command only.
export https_proxy="http://127.0.0.1:$USS_VEKIL_PORT"
exec mono "$kok/src/bin/Debug/net48/EskiSistemKoprusu.exe" "$@"
