#!/bin/sh
# Lays the sample install into the install folder the updater names, with the self-updater and Mono stand-ins
# at the paths it starts them from. Needs root (it writes under /Applications and /Library).
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
install="/Applications/The Miracle.app/Contents/MacOS"
mono="/Library/Frameworks/Mono.framework/Versions/Current/bin"
rm -rf "$install" "$mono"
mkdir -p "$install" "$mono"
cp "$stubs"/sample-install/* "$install/"
cp "$stubs/self-updater" "$install/WELDAZO Self-Updater"
cp "$stubs/mono" "$mono/mono"
