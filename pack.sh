#!/usr/bin/env bash
# Writes a setup file: the built setup .exe with an app folder zipped onto it, as
# [setup exe][zip payload]["IVF_PAYLOAD_V1"][payload length, 8 bytes, little-endian].
# Usage: pack.sh SETUP_EXE APP_FOLDER OUTPUT (keep OUTPUT beside the setup's DLLs)
set -euo pipefail
zip=$(mktemp -u).zip
trap 'rm -f "$zip"' EXIT
(cd "$2" && zip -qr "$zip" .)
{ cat "$1" "$zip"; printf IVF_PAYLOAD_V1; perl -e 'print pack("q<", shift)' "$(stat -c %s "$zip")"; } > "$3.tmp"
mv "$3.tmp" "$3"
