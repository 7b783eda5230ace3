#!/bin/bash
# Packs the SampleApp stand-in (built by dotnet build) as release <version> into an update location folder:
# SampleApp-<version>-full.nupkg (a zip holding lib/net45/) and its line in RELEASES (SHA1, file name, size).
# Usage: bash stubs/pack.sh <version> [update location, default: releases]
set -euo pipefail
version=$1
releases=$(realpath -m "${2:-releases}")
package="SampleApp-$version-full.nupkg"
stage=$(mktemp -d)
mkdir -p "$stage/lib/net45" "$releases"
cp "$(dirname "$0")"/SampleApp/bin/Debug/net48/SampleApp.exe* "$stage/lib/net45/"
(cd "$stage" && python3 -m zipfile -c "$releases/$package" lib)
echo "$(sha1sum "$releases/$package" | cut -d' ' -f1) $package $(stat -c %s "$releases/$package")" >> "$releases/RELEASES"
rm -rf "$stage"
