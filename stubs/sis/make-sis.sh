#!/usr/bin/env bash
# Stand-in for the SIS server: lays out a folder that a file:// SIS URL reaches, holding the
# catalog GenericFiles.xml and the files it lists under RemoteControl/, with their real sizes
# and MD5 checksums.
#   make-sis.sh OUT_DIR [FILE=VERSION ...]
# FILE is copied in under its own name; a stand-in package (.msi) gets VERSION as its
# ProductVersion. The catalog's one range covers agent versions
# $RANGE_MIN to $RANGE_MAX (default 1.0.0.0 to 99.0.0.0).
set -eu
out=$1; shift
mkdir -p "$out/RemoteControl"
{
  echo '<?xml version="1.0" encoding="utf-8"?>'
  echo '<GenericFiles>'
  echo "  <Range MinimumVersion=\"${RANGE_MIN:-1.0.0.0}\" MaximumVersion=\"${RANGE_MAX:-99.0.0.0}\">"
  for spec in "$@"; do
    file=${spec%=*}; version=${spec##*=}; name=$(basename "$file")
    copy=$out/RemoteControl/$name
    cp "$file" "$copy"
    case $name in *.msi) sed -i "s/^ProductVersion=.*/ProductVersion=$version/" "$copy";; esac
    echo "    <File ResourcePath=\"RemoteControl/$name\" Version=\"$version\" Checksum=\"$(md5sum < "$copy" | cut -d' ' -f1)\" Size=\"$(stat -c %s "$copy")\" />"
  done
  echo '  </Range>'
  echo '</GenericFiles>'
} > "$out/GenericFiles.xml"
