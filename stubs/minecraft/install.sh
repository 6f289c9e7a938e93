#!/bin/sh
# Stand-in for the Minecraft 1.12.2 Forge install (not available on this machine), for this project.
# Usage: install.sh <gameDir>
# Compiles StandInGame.java into <gameDir>/versions/<id>/<id>.jar and copies the version JSON next to it.
set -e
[ -n "$1" ] || { echo "usage: $0 <gameDir>" >&2; exit 1; }
here=$(cd "$(dirname "$0")" && pwd)
id=1.12.2-forge-14.23.5.2860
dest="$1/versions/$id"
mkdir -p "$dest"
dest=$(cd "$dest" && pwd)
build=$(mktemp -d)
trap 'rm -rf "$build"' EXIT
javac -d "$build" "$here/StandInGame.java"
jar --create --file "$dest/$id.jar" -C "$build" .
cp "$here/$id.json" "$dest/$id.json"
echo "Installed $id into $dest"
