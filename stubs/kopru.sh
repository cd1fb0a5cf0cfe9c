#!/usr/bin/env bash
# Starts the built EskiSistemKoprusu.exe under Mono with the stand-ins' settings; stdin and stdout pass through.
# Usage: stubs/kopru.sh ARGS...
kok="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export KPS_KAYIT_DOSYASI="$kok/stubs/veri/klinik.json"
exec mono "$kok/src/bin/Debug/net48/EskiSistemKoprusu.exe" "$@"
