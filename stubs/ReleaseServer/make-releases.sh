#!/usr/bin/env bash
# Stand-in for the release web server's content: builds stubs/TempusApp and makes the release
# folder that stubs/ReleaseServer serves.
#   usage: make-releases.sh [folder]   (default: stubs/ReleaseServer/releases, git-ignored)
# Each Tempus-vX.Y.zip holds app/electron.exe and app/version.txt at its root, no top folder:
# TempusVersion.Install extracts the archive into <downloads>/Tempus-vX.Y and launches
# <that folder>/app/electron.exe.
set -e

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
out="${1:-$here/releases}"
versions=(1.0 1.1)
latest=1.1

dotnet build "$here/../TempusApp/TempusApp.csproj" -c Release
exe="$here/../TempusApp/bin/Release/net48/electron.exe"

mkdir -p "$out"
out="$(cd "$out" && pwd)"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT

for version in "${versions[@]}"; do
    name="Tempus-v$version"
    mkdir -p "$work/$name/app"
    cp "$exe" "$work/$name/app/electron.exe"
    printf 'v%s\n' "$version" > "$work/$name/app/version.txt"
    rm -f "$out/$name.zip"
    (cd "$work/$name" && python3 -m zipfile -c "$out/$name.zip" app)
    echo "made $out/$name.zip"
done

# No line end: the installer hands the whole text to System.Version.
printf '%s' "$latest" > "$out/latestversion.txt"
echo "made $out/latestversion.txt ($latest)"
